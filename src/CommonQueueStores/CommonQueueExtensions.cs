using BuildingBlocks.NoSql;
using BuildingBlocks.Core;
using BuildingBlocks.NoSql.Services;
using BuildingBlocks.LordezoTenants.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using System.Reflection;
using BuildingBlocks.CommonQueueStores.Payload;
using BuildingBlocks.Abstractions.Caching;
using BuildingBlocks.Caching;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace BuildingBlocks.CommonQueueStores;

public static class CommonQueueExtensions
{
    public static ApplicationTenantInfo GetCurrentTenant(this IContextService contextService)
    {
        // Returns null when no tenant was set; the cast throws if the stored value has another
        // type.
        return (ApplicationTenantInfo)contextService.Get("TENANT", null);
    }

    public static ICommonQueueStore GetCurrentCommonQueueStore(this IContextService contextService)
    {
        return (ICommonQueueStore)contextService.Get("STORE", null);
    }

    public static void SetCurrentTenant(this IContextService contextService, ApplicationTenantInfo val)
    {
        contextService.Set("TENANT", val);
    }

    public static void SetCurrentCommonQueueStore(this IContextService contextService, ICommonQueueStore val)
    {
        contextService.Set("STORE", val);
    }

    /// <summary>
    /// Any exception during the check, such as missing settings, is reported as disabled.
    /// </summary>
    public static Boolean IsCommonQueueStoreEnabled(this IServiceProvider sp)
    {
        try
        {
            var noSql = sp.GetService<IOptions<ObroLixNoSqlSettings>>()!.Value;

            //because it was default, it means it is not configured properly
            return !noSql.ConnectionString.Contains("example.com")
                   && sp.GetService<ICommonQueueStore>() != null;
        }
        catch
        {
            return false;
        }
    }

    public static IServiceCollection AddCustomCommonQueue(this IServiceCollection services)
    {
        // Registry holds the global payload type map. We expose it for DI so
        // startup code (UseXXX) can trigger assembly scanning on demand.
        MongoDbRegisterSerializer.MongoDbRegisterSerializers();

        // The singleton instance is registered so DI and static callers share one payload type
        // map.
        services.AddSingleton<CommonQueuePayloadTypeRegistry>(sp => CommonQueuePayloadTypeRegistry.Instance);
        services.AddScoped<ICommonQueueStore, MongoCommonQueueStore>();
        // The store resolves the app lock in its constructor.
        services.AddCustomAppLock();
        // Cancel signals travel over Redis pub/sub, on the app lock's connection, where
        // ConnectionStrings:Redis is set; without it they stay in this process.
        services.TryAddSingleton<IRedisPubSubService>(sp =>
            sp.GetRequiredService<IConfiguration>().GetConnectionString("Redis") is null
                ? null!
                : ActivatorUtilities.CreateInstance<RedisPubSubService>(sp));
        // Forwards to the scoped store so index setup resolves the same instance as the queue.
        services.AddScoped<IHasNoSqlEnsureIndexes>(sp => sp.GetRequiredService<ICommonQueueStore>());
        services.AddScoped<ICommonQueueCancellationService, CommonQueueCancellationService>();

        services.AddProcessCancellationStore();

        return services;
    }

    public static IServiceCollection AddHostedQueueWorkerService<TBackgroundService>(
        this IServiceCollection services, IConfiguration configuration,
        String settingsSection
    )
        where TBackgroundService : AbstractCommonQueueWorkerTenantsBackgroundService<TBackgroundService>
    {
        // Defaults are registered first; the configuration section bound after them overrides any
        // key it sets.
        services.Configure<CommonQueueWorkerSettings<TBackgroundService>>(options =>
        {
            options.MaxParallelism = 1;
            options.WithEnableLoop = true;
            options.StartDelayFromMilliseconds = 10000;
        });

        services.Configure<CommonQueueWorkerSettings<TBackgroundService>>(configuration.GetSection(settingsSection));

        services.AddHostedService<TBackgroundService>();

        return services;
    }

    public static async Task UseCustomCommonQueueAsync(
        this IApplicationBuilder app,
        Boolean ensureIndexes = false,
        params Assembly[] assemblies)
    {
        // Trigger [CommonQueueItemPayload] scanning explicitly. Callers pass the assemblies
        // that (transitively) contain their processor implementations.
        CommonQueuePayloadTypeRegistry.Instance.RegisterPayloadTypesUsingAttribute(assemblies);

        await app.UseProcessCancellationStoreAsync();
    }
}
