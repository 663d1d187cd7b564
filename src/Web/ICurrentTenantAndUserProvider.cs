using BuildingBlocks.LordezoTenants.Models;

namespace BuildingBlocks.Web;

/// <summary>
/// The tenant and user of the current scope: a tenant scope's own, else the request's.
/// </summary>
public interface ICurrentTenantAndUserProvider
{
    string GetCurrentTenantId();
    string GetCurrentTenantIdentifier();
    string GetCurrentTenantGroupId();
    ApplicationTenantInfo? GetCurrentApplicationTenantInfo();
    string? GetCurrentUserId();
    string? GetCurrentUserName();
    string GetCurrentUserEmailOrGhost();

    /// <summary>
    /// A new copy of the items a child scope carries: TenantId, TenantIdentifier, CorrelationId,
    /// RequestHostDomain, UserName, UserId and any item set on this scope.
    /// </summary>
    IDictionary<string, object?> GetSharedScopeItems();

    /// <summary>
    /// Sets the items on this scope, replacing those of the same key.
    /// </summary>
    Task<bool> TrySetSharedScopeItems(IDictionary<string, object?> items);
}
