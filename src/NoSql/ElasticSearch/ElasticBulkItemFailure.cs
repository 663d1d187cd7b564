namespace BuildingBlocks.NoSql.ElasticSearch;

/// <summary>
/// A single failed item inside a bulk response.
/// </summary>
public sealed record ElasticBulkItemFailure(
    string Id,
    int Status,
    string ErrorType,
    string Reason);
