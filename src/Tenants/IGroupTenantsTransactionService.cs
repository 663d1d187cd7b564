namespace BuildingBlocks.Tenants;

public interface IGroupTenantsTransactionService
{
    bool IsInGroupTenantsScopeTransaction();
    /// <summary>
    /// The returned handle is nullable; a using statement accepts null.
    /// </summary>
    IDisposable? BeginScope();
}
