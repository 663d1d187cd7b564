// Stand-in for Finbuckle.MultiTenant (not served here), written from this project's callers.
namespace Finbuckle.MultiTenant.Abstractions;

public interface IMultiTenantStore<TTenantInfo> where TTenantInfo : class, ITenantInfo, new()
{
    Task<bool> TryAddAsync(TTenantInfo tenantInfo);
    Task<bool> TryUpdateAsync(TTenantInfo tenantInfo);
    Task<bool> TryRemoveAsync(string id);
    Task<TTenantInfo?> TryGetByIdentifierAsync(string identifier);
    Task<TTenantInfo?> TryGetAsync(string id);
    Task<IEnumerable<TTenantInfo>> GetAllAsync();
}
