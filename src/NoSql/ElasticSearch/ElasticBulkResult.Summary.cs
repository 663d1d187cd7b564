namespace BuildingBlocks.NoSql.ElasticSearch;

/// <summary>
/// Elastic Bulk 操作 的逐文档结果, 区分成功与失败.
/// 上层业务应通过此结果识别失败并触发补偿、重试或审计, 避免将部分失败当作整体成功.
/// </summary>
public sealed partial record ElasticBulkResult;
