/*
 * Exposes the name of the index that holds entities of TEntity.
 */
namespace BuildingBlocks.NoSql.ElasticSearch.Indexing
{
    public interface IElasticIndex<TEntity>
    {
        string IndexName { get; }
    }
}
