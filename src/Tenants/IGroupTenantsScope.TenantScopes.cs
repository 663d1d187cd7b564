namespace BuildingBlocks.Tenants;

/// <summary>
/// Uses only per-tenant service scopes. Lifetime semantics (Singleton/Transient/Scoped) are respected.
/// Scoped per background job / message handler - not shared across jobs.
/// </summary>
public partial interface IGroupTenantsScope : IAsyncDisposable
{
    /// <summary>
    /// True only for tenants already added to this scope.
    /// </summary>
    bool IsTenantActiveInScope(string tenantId);

    /// <summary>
    /// Adds the given tenants to this scope so their services can be resolved.
    /// </summary>
    Task AddTenantsToCurrentScope(string[] tenantIds, CancellationToken cancellationToken);

    /// <summary>Gets the service provider of the given tenant - the primary helper for scoped execution.</summary>
    Task<IServiceProvider> GetTenantServiceProviderAsync(string tenantId, CancellationToken cancellationToken);

    /// <summary>
    /// Keys are tenant ids; disposing the scopes stays with this object.
    /// </summary>
    Task<IReadOnlyDictionary<string, Microsoft.Extensions.DependencyInjection.AsyncServiceScope>> GetActiveScopesAsync(CancellationToken cancellationToken);

    /// <summary>Disposes all active tenant scopes and clears the collection.</summary>
    ValueTask DisposeAndClearActiveScopesAsync();

    /// <summary>
    /// Resolves from the tenant's own scope, so scoped services are not shared across tenants.
    /// </summary>
    Task<TService> GetServiceAsync<TService>(string tenantId, CancellationToken cancellationToken);

    Task<IEnumerable<TService>> GetServicesAsync<TService>(string tenantId, CancellationToken cancellationToken);

    Task<TService> GetRequiredServiceAsync<TService>(string tenantId, CancellationToken cancellationToken);
}
