using System;
using System.Threading;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using StackExchange.Redis;

namespace BuildingBlocks.Core;

public static partial class AppLockExtensions
{
    /// <summary>
    /// The token is not used; resolution throws if no IAppLock is registered.
    /// </summary>
    public static IAppLock GetRequiredAppLockService(
        this IServiceProvider sp,
        CancellationToken cancellationToken = default
    )
    {
        // GetRequiredService throws InvalidOperationException when no IAppLock is registered,
        // rather than returning null.
        return sp.GetRequiredService<IAppLock>();
    }

    /// <summary>
    /// Registers the app lock once. Distributed locks connect to Redis at ConnectionStrings:Redis on
    /// first use; Local locks need nothing.
    /// </summary>
    public static IServiceCollection AddCustomAppLock(this IServiceCollection services)
    {
        services.TryAddSingleton<IConnectionMultiplexer>(sp => ConnectionMultiplexer.Connect(
            sp.GetRequiredService<IConfiguration>().GetConnectionString("Redis")
            ?? throw new InvalidOperationException("ConnectionStrings:Redis is not configured.")));
        services.TryAddSingleton<IAppLock, AppLock>();
        return services;
    }
}
