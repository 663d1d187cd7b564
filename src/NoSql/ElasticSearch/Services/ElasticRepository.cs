using BuildingBlocks.NoSql.ElasticSearch.Indexing;
using Elastic.Clients.Elasticsearch;
using Microsoft.Extensions.Logging;

namespace BuildingBlocks.NoSql.ElasticSearch.Services;

/// <summary>
/// Convenience repository using <see cref="string"/> as the Elasticsearch document id type.
/// </summary>
public class ElasticRepository<TEntity>(
    ElasticsearchClient client,
    IElasticIndex<TEntity> index,
    ILoggerFactory loggerFactory)
    : ElasticRepository<TEntity, string>(client, index, loggerFactory), IElasticRepository<TEntity>
    where TEntity : class, IElasticEntity<string>;
