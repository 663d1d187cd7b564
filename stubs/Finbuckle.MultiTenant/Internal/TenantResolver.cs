// Stand-in for Finbuckle.MultiTenant (not served here), written from this project's callers.
using Finbuckle.MultiTenant.Abstractions;
using Microsoft.AspNetCore.Http;

namespace Finbuckle.MultiTenant.Internal;

/// <summary>
/// Asks the strategies in registration order for an identifier and looks each one up in the stores
/// in registration order; the first tenant found is the request's. None found gives no tenant.
/// </summary>
internal sealed class TenantResolver<TTenantInfo>(
    IEnumerable<IMultiTenantStrategy> strategies,
    IEnumerable<IMultiTenantStore<TTenantInfo>> stores)
    where TTenantInfo : class, ITenantInfo, new()
{
    public async Task<MultiTenantContext<TTenantInfo>> ResolveAsync(HttpContext context)
    {
        foreach (var strategy in strategies)
        {
            var identifier = await strategy.GetIdentifierAsync(context);
            if (string.IsNullOrWhiteSpace(identifier))
                continue;
            foreach (var store in stores)
            {
                var tenant = await store.TryGetByIdentifierAsync(identifier);
                if (tenant != null)
                    return new MultiTenantContext<TTenantInfo> { TenantInfo = tenant };
            }
        }
        return new MultiTenantContext<TTenantInfo>();
    }
}
