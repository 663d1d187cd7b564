using BuildingBlocks.LordezoTenants.Models;

namespace BuildingBlocks.LordezoTenants;

/// <summary>
/// The tenant catalogue; both lookups accept an Id or an Identifier.
/// </summary>
public interface ILordezoTenantsService
{
    Task<IEnumerable<ApplicationTenantInfo>> GetAllAsync();
    Task<ApplicationTenantInfo?> TryGetAsync(string id);
    Task<ApplicationTenantInfo?> TryGetByIdentifierAsync(string identifier);
}
