// Stand-in for Finbuckle.MultiTenant (not served here), written from this project's callers.
namespace Finbuckle.MultiTenant.Abstractions;

/// <summary>
/// The current tenant of the async flow: set by the middleware for the rest of the request,
/// read by singletons such as the per-tenant options cache. Never null; unresolved when unset.
/// </summary>
public interface IMultiTenantContextAccessor<TTenantInfo> where TTenantInfo : class, ITenantInfo, new()
{
    MultiTenantContext<TTenantInfo> MultiTenantContext { get; set; }
}
