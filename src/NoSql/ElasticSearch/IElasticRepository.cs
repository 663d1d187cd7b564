/*
 * Defines create, read, update, remove, bulk upsert, search and count operations over one named
 * search index, for entities keyed by TKey. Single-item writes report success as a bool, bulk
 * upserts return an ElasticBulkResult and searches an ElasticSearchResult. The single-parameter
 * variant at the end fixes TKey to string for entities with string ids.
 */
using BuildingBlocks.NoSql.ElasticSearch.Indexing;
using BuildingBlocks.NoSql.ElasticSearch.Search;
using Elastic.Clients.Elasticsearch;

namespace BuildingBlocks.NoSql.ElasticSearch;

public interface
    IElasticRepository<TEntity, TKey> where TEntity : class, IElasticEntity<TKey>
{
    string IndexName { get; }

    /// <summary>
    /// The result type is nullable, so callers must handle an absent item.
    /// </summary>
    Task<TEntity?> GetItemByIdAsync(TKey id, CancellationToken cancellationToken = default);

    Task<bool> IsItemExistsAsync(TKey id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Upsets best eforts - Do not throw exception
    /// </summary>
    Task UpsetsItemAsync(TEntity entity, CancellationToken cancellationToken = default);

    Task<bool> CreateItemAsync(TEntity entity, CancellationToken cancellationToken = default);

    Task<bool> UpdateItemAsync(TEntity entity, CancellationToken cancellationToken = default);

    Task<bool> RemoveItemByIdAsync(TKey id, CancellationToken cancellationToken = default);

    Task<ElasticBulkResult> BulkUpsetsAsync(
        IReadOnlyCollection<TEntity> entities, CancellationToken cancellationToken = default);

    Task<ElasticSearchResult<TEntity>> SearchAsync(ElasticSearchRequest request,
        CancellationToken cancellationToken = default);

    Task<long> CountAsync(ElasticSearchRequest? request = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// deletes everything, but returns zero when it failed.
    /// </summary>
    Task<long> DeleteAllAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Repository over one search index keyed by a string id.
/// </summary>
public interface IElasticRepository<TEntity> : IElasticRepository<TEntity, string>
    where TEntity : class, IElasticEntity<string>;
