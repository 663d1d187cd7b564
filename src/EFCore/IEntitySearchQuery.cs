/*
 * Takes an entity query plus a search text and returns a query asynchronously.
 */
namespace BuildingBlocks.EFCore;

public interface IEntitySearchQuery
{
    Task<IQueryable<TEntity>> ApplySearchQueryAsync<TEntity>(IQueryable<TEntity> query, string search, CancellationToken cancellationToken = default) where TEntity : class;
}
