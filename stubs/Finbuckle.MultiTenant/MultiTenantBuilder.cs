// Stand-in for Finbuckle.MultiTenant (not served here), written from this project's callers.
using Finbuckle.MultiTenant.Abstractions;
using Finbuckle.MultiTenant.AspNetCore;
using Finbuckle.MultiTenant.Internal;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Finbuckle.MultiTenant;

/// <summary>
/// Carries the service collection for the registrations of strategies, stores and per-tenant
/// authentication.
/// </summary>
public class MultiTenantBuilder<TTenantInfo>(IServiceCollection services) where TTenantInfo : class, ITenantInfo, new()
{
    public IServiceCollection Services { get; } = services;

    /// <summary>
    /// Adds a strategy; strategies are asked in the order they were added.
    /// </summary>
    public MultiTenantBuilder<TTenantInfo> WithStrategy<TStrategy>(ServiceLifetime lifetime = ServiceLifetime.Singleton)
        where TStrategy : class, IMultiTenantStrategy
    {
        Services.Add(ServiceDescriptor.Describe(typeof(IMultiTenantStrategy), typeof(TStrategy), lifetime));
        return this;
    }

    public MultiTenantBuilder<TTenantInfo> WithDelegateStrategy(Func<HttpContext, Task<string?>> getIdentifier)
    {
        Services.AddSingleton<IMultiTenantStrategy>(new DelegateStrategy(getIdentifier));
        return this;
    }

    /// <summary>
    /// Adds a store, registered as itself (unless already registered) and as the store interface,
    /// both giving the same instance within the lifetime.
    /// </summary>
    public MultiTenantBuilder<TTenantInfo> WithStore<TStore>(ServiceLifetime lifetime)
        where TStore : class, IMultiTenantStore<TTenantInfo>
    {
        Services.TryAdd(ServiceDescriptor.Describe(typeof(TStore), typeof(TStore), lifetime));
        Services.Add(ServiceDescriptor.Describe(typeof(IMultiTenantStore<TTenantInfo>), sp => sp.GetRequiredService<TStore>(), lifetime));
        return this;
    }

    /// <summary>
    /// Challenges carry the tenant to the remote provider and back, so that its callback resolves
    /// the same tenant; see <see cref="MultiTenantAuthenticationOptions"/> for a challenge without one.
    /// </summary>
    public MultiTenantBuilder<TTenantInfo> WithPerTenantAuthentication(Action<MultiTenantAuthenticationOptions> configure)
    {
        Services.Configure(configure);
        Services.Replace(ServiceDescriptor.Scoped<IAuthenticationService, MultiTenantAuthenticationService<TTenantInfo>>());
        Services.TryAddEnumerable(ServiceDescriptor.Singleton<IMultiTenantStrategy, RemoteAuthenticationCallbackStrategy>());
        return this;
    }
}
