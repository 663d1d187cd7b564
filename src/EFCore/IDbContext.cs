using Microsoft.EntityFrameworkCore;

namespace BuildingBlocks.EFCore;

/// <summary>
/// The application's DbContext as the library sees it: its sets and the tenant it serves.
/// </summary>
public interface IDbContext
{
    DbSet<TEntity> Set<TEntity>() where TEntity : class;

    string GetCurrentTenantId();
}
