namespace BuildingBlocks.NoSql.ElasticSearch;

/// <summary>
/// A single failed item inside a bulk response.
/// </summary>
public sealed partial record ElasticBulkItemFailure;
