// Stand-in for Finbuckle.MultiTenant (not served here), written from this project's callers.
namespace Finbuckle.MultiTenant.Abstractions;

public class MultiTenantContext<TTenantInfo> where TTenantInfo : class, ITenantInfo, new()
{
    public TTenantInfo? TenantInfo { get; init; }
    public bool IsResolved => TenantInfo != null;
}
