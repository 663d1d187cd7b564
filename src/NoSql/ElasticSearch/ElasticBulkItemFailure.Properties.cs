namespace BuildingBlocks.NoSql.ElasticSearch;

/// <summary>
/// Elastic Bulk 操作中单个文档的失败明细.
/// </summary>
public sealed partial record ElasticBulkItemFailure(
    /// <summary>文档 Id.</summary>
    string Id,
    /// <summary>HTTP 风格的状态码.</summary>
    int Status,
    /// <summary>Elasticsearch 错误类型, 例如 version_conflict_engine_exception.</summary>
    string? ErrorType,
    /// <summary>失败原因描述.</summary>
    string? Reason);
