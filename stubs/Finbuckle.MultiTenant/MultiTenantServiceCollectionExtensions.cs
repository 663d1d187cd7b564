// Stand-in for Finbuckle.MultiTenant (not served here), written from this project's callers.
using Finbuckle.MultiTenant.Abstractions;
using Finbuckle.MultiTenant.Internal;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;

namespace Finbuckle.MultiTenant;

public static class MultiTenantServiceCollectionExtensions
{
    /// <summary>
    /// Registers the current-tenant accessor and the resolution used by UseMultiTenant.
    /// </summary>
    public static MultiTenantBuilder<TTenantInfo> AddMultiTenant<TTenantInfo>(this IServiceCollection services)
        where TTenantInfo : class, ITenantInfo, new()
    {
        services.TryAddSingleton<IMultiTenantContextAccessor<TTenantInfo>, MultiTenantContextAccessor<TTenantInfo>>();
        services.TryAddScoped<TenantResolver<TTenantInfo>>();
        services.TryAddSingleton(new MultiTenantRegistration(typeof(TTenantInfo)));
        return new MultiTenantBuilder<TTenantInfo>(services);
    }

    /// <summary>
    /// Runs configureOptions with the current tenant whenever options of that name are built while
    /// a tenant is resolved; the options monitor keeps one instance per tenant.
    /// </summary>
    public static IServiceCollection ConfigurePerTenant<TOptions, TTenantInfo>(this IServiceCollection services, string name, Action<TOptions, TTenantInfo> configureOptions)
        where TOptions : class
        where TTenantInfo : class, ITenantInfo, new()
    {
        services.AddOptions();
        services.TryAddSingleton<IMultiTenantContextAccessor<TTenantInfo>, MultiTenantContextAccessor<TTenantInfo>>();
        services.Replace(ServiceDescriptor.Transient<IOptionsFactory<TOptions>, MultiTenantOptionsFactory<TOptions, TTenantInfo>>());
        services.Replace(ServiceDescriptor.Singleton<IOptionsMonitorCache<TOptions>, MultiTenantOptionsCache<TOptions, TTenantInfo>>());
        services.AddSingleton(new PerTenantConfigureOptions<TOptions, TTenantInfo>(name, configureOptions));
        return services;
    }
}
