using System;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;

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
        var result = sp.GetRequiredService<IAppLock>();

        return result;
    }
}
