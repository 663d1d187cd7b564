/*
 * Derives an Elasticsearch index name for an entity type once, at construction, and exposes it
 * through IndexName and ToString. An ElasticIndexAttribute name on the type wins; otherwise the
 * lowercased type name is used, without a trailing Document suffix. The configured prefix is then
 * prepended.
 */
using System.Reflection;
using Microsoft.Extensions.Options;

namespace BuildingBlocks.NoSql.ElasticSearch.Indexing;

public class ElasticIndex<TEntity> : IElasticIndex<TEntity>
{
    private const string DocumentSuffix = "Document";

    public ElasticIndex(IOptions<ElasticSearchSettings> settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        var typeName = typeof(TEntity).Name;

        // The length check leaves a type named exactly Document unchanged, so the name never
        // becomes empty; OrderDocument becomes order.
        if (typeName.EndsWith(DocumentSuffix, StringComparison.Ordinal)
            && typeName.Length > DocumentSuffix.Length)
        {
            typeName = typeName[..^DocumentSuffix.Length];
        }

        var overriddenIndexName = typeof(TEntity)
            .GetCustomAttribute<ElasticIndexAttribute>()
            ?.IndexName;

        // An attribute name is used exactly as written and is not lowercased.
        var indexName = overriddenIndexName ?? typeName.ToLowerInvariant();

        // The prefix is applied to overrides too, joined by a hyphen unless it already ends in one,
        // e.g. app-staging gives "app-staging-order".
        var prefix = settings.Value.IndexPrefix;
        IndexName = string.IsNullOrEmpty(prefix) || prefix.EndsWith('-') ? prefix + indexName : $"{prefix}-{indexName}";
    }

    public string IndexName { get; }

    public override string ToString() => IndexName;
}
