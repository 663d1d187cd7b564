/*
 * Supplies the base tenant service with a tenant list taken from the container or from
 * configuration instead of a data store.
 */
using BuildingBlocks.LordezoTenants.Models;
using BuildingBlocks.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Runtime.CompilerServices;

namespace BuildingBlocks.LordezoTenants;

public class LordezoTenantsAppSettingsStore(ILogger<LordezoTenantsAppSettingsStore> logger, IServiceScopeFactory scopeFactory) : LordezoTenantsService(logger, scopeFactory)
{
    /// <summary>
    /// The base service calls this delegate to load every tenant.
    /// </summary>
    protected override DelegateGetAllTenant DelegateGetAll => InternalGetAllAsync;
    private async Task<IEnumerable<ApplicationTenantInfo>> InternalGetAllAsync(CancellationToken cancellation = default)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();

        // Tries a registered list first, then the DevListOfApplicationTenantInfo configuration
        // section, and ends with an empty list if neither gives one.
        var options = scope.ServiceProvider.GetService<List<ApplicationTenantInfo>>() ?? scope.ServiceProvider.GetRequiredService<IConfiguration>().GetOptions<List<ApplicationTenantInfo>>("DevListOfApplicationTenantInfo") ?? new List<ApplicationTenantInfo>();
        // Copies into a new collection so callers never hold the list instance resolved from the
        // scope.
        return [.. options];
    }
}
