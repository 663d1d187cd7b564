namespace BuildingBlocks.Tenants;

/// <summary>
/// Tenant-scope helpers for transactional group-tenant scopes.
/// Use <see cref="BeginScope"/> only for ad-hoc scope verification or advanced scenarios.
/// </summary>
public partial interface IGroupTenantsTransactionService
{
    /// <summary>Returns true when the current handler is inside an active transactional tenant scope.</summary>
    bool IsInGroupTenantsScopeTransaction();

    /// <summary>
    /// Begins a tenant scope programmatically.
    /// </summary>
    IDisposable BeginScope();
}
