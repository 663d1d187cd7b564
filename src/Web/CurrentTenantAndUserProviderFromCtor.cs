using BuildingBlocks.LordezoTenants.Models;

namespace BuildingBlocks.Web;

/// <summary>
/// A provider whose tenant and user are given when it is made, as at design time where there is no
/// request.
/// </summary>
public class CurrentTenantAndUserProviderFromCtor : CurrentTenantAndUserProvider
{
    public CurrentTenantAndUserProviderFromCtor(string userId, ApplicationTenantInfo? tenant, string? userName, IServiceProvider sp)
        : base(sp)
    {
        TrySetSharedScopeItems(new Dictionary<string, object?>
        {
            [TenantInfoKey] = tenant,
            ["UserId"] = userId,
            ["UserName"] = userName,
        });
    }
}
