using BuildingBlocks.Web;

namespace BuildingBlocks.NoSql.ElasticSearch.Indexing;

/// <summary>
/// A document stored in a search index under its Id.
/// </summary>
public interface IElasticEntity<TKey> : IHasIdProp<TKey>;
