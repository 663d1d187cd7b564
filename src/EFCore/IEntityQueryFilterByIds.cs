/*
 * Takes an entity query plus an ids string and returns a query asynchronously.
 */
namespace BuildingBlocks.EFCore;

public interface IEntityQueryFilterByIds
{
    Task<IQueryable<TEntity>> QueryFilterByIdsAsync<TEntity>(IQueryable<TEntity> query, string ids, CancellationToken cancellationToken = default) where TEntity : class;
}
