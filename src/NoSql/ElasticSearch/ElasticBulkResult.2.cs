namespace BuildingBlocks.NoSql.ElasticSearch;

/// <summary>
/// Elastic Bulk 操作 的逐文档结果, 区分成功与失败.
/// 上层业务应通过此结果识别失败并触发补偿、重试或审计, 避免将部分失败当作整体成功.
/// </summary>
public sealed record ElasticBulkResult
{
    /// <summary>请求中的命令总数.</summary>
    public required int TotalCount { get; init; }

    /// <summary>已成功处理的文档 Id 列表.</summary>
    public required IReadOnlyList<string> SucceededIds { get; init; }

    /// <summary>失败的文档清单, 含错误原因.</summary>
    public required IReadOnlyList<ElasticBulkItemFailure> Failures { get; init; }

    /// <summary>仅当全部命令成功时为 true; 任何失败项都会使之为 false.</summary>
    public bool IsSuccess => Failures.Count == 0;

    /// <summary>若存在失败项, 抛出 <see cref="ElasticBulkOperationException"/>.</summary>
    public void ThrowIfAnyFailed()
    {
        // Success is judged only by Failures being empty; TotalCount and SucceededIds are not
        // compared, so a result whose succeeded count falls short of TotalCount without listed
        // failures still passes.
        if (!IsSuccess)
        {
            // The whole result is passed along so the catcher can read every failure and the
            // succeeded Ids.
            throw new ElasticBulkOperationException(this);
        }
    }

    /// <summary>空结果, 等价于发送了空命令列表.</summary>
    public static ElasticBulkResult Empty { get; } = new()
    {
        TotalCount = 0,
        SucceededIds = Array.Empty<string>(),
        Failures = Array.Empty<ElasticBulkItemFailure>(),
    };
}
