// Stand-in for Finbuckle.MultiTenant (not served here), written from this project's callers.
using Finbuckle.MultiTenant.Abstractions;

namespace Finbuckle.MultiTenant.Internal;

internal sealed class MultiTenantContextAccessor<TTenantInfo> : IMultiTenantContextAccessor<TTenantInfo>
    where TTenantInfo : class, ITenantInfo, new()
{
    private static readonly AsyncLocal<MultiTenantContext<TTenantInfo>?> Current = new();

    public MultiTenantContext<TTenantInfo> MultiTenantContext
    {
        get => Current.Value ?? new MultiTenantContext<TTenantInfo>();
        set => Current.Value = value;
    }
}
