// Stand-in for Finbuckle.MultiTenant (not served here), written from this project's callers.
namespace Finbuckle.MultiTenant.AspNetCore;

public class MultiTenantAuthenticationOptions
{
    /// <summary>
    /// Key of the tenant identifier in a challenge's authentication properties.
    /// </summary>
    internal const string TenantIdentifierKey = "tenant-identifier";

    /// <summary>
    /// When set, a challenge made while no tenant is resolved reaches no authentication handler.
    /// </summary>
    public bool SkipChallengeIfTenantNotResolved { get; set; }
}
