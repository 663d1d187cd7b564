using Microsoft.Extensions.DependencyInjection;

namespace BuildingBlocks.Tenants;

/// <summary>
/// Holds per-tenant service scopes; owners must dispose it to release them.
/// </summary>
public interface IGroupTenantsScope : IAsyncDisposable
{
    bool IsTenantActiveInScope(string tenantId);
    Task AddTenantsToCurrentScope(string[] tenantIds, CancellationToken cancellationToken);
    Task<IServiceProvider> GetTenantServiceProviderAsync(string tenantId, CancellationToken cancellationToken);
    /// <summary>
    /// Keyed by tenant id, one AsyncServiceScope per active tenant.
    /// </summary>
    Task<IReadOnlyDictionary<string,AsyncServiceScope>> GetActiveScopesAsync(CancellationToken cancellationToken);
    ValueTask DisposeAndClearActiveScopesAsync();
    Task<TService> GetServiceAsync<TService>(string tenantId, CancellationToken cancellationToken);
    Task<IEnumerable<TService>> GetServicesAsync<TService>(string tenantId, CancellationToken cancellationToken);
    Task<TService> GetRequiredServiceAsync<TService>(string tenantId, CancellationToken cancellationToken);
}
