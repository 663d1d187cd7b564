namespace BuildingBlocks.EFCore;

/// <summary>
/// Narrows a query to the rows the current caller may see.
/// </summary>
public interface IEntityScopeQuery
{
    Task<IQueryable<TEntity>> ApplyScopeQueryAsync<TEntity>(IQueryable<TEntity> query, CancellationToken cancellationToken = default) where TEntity : class;
}
