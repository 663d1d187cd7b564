using System.Diagnostics.CodeAnalysis;

namespace BuildingBlocks.NoSql.ElasticSearch;

/// <summary>
/// Result of executing a bulk operation against Elasticsearch.
/// Distinguishes between items that were sent successfully and items
/// that failed individually with proper error context.
/// </summary>
public sealed partial record ElasticBulkResult
{
    /// <summary>
    /// Total number of items that were sent in the bulk request.
    /// </summary>
    public required int TotalCount { get; init; }

    /// <summary>
    /// Identifiers of items that were indexed successfully.
    /// </summary>
    public required IReadOnlyList<string> SucceededIds { get; init; }

    /// <summary>
    /// Per-item failures with their associated document IDs and error metadata.
    /// Empty when every item succeeded.
    /// </summary>
    public required IReadOnlyList<ElasticBulkItemFailure> Failures { get; init; }

    /// <summary>
    /// True when all items were indexed without any per-item failures.
    /// </summary>
    public bool IsSuccess => Failures.Count == 0;

    /// <summary>
    /// Throws <see cref="ElasticBulkOperationException"/> when one or more items failed.
    /// </summary>
    public void ThrowIfAnyFailed()
    {
        // Success depends only on Failures. A result with TotalCount 5, three SucceededIds and no
        // failures still passes without throwing.
        if (!IsSuccess)
        {
            // The exception carries the whole result, so callers can read both Failures and
            // SucceededIds.
            throw new ElasticBulkOperationException(this);
        }
    }

    /// <summary>
    /// This is one shared instance with a zero count and no failures, so it always counts as
    /// success.
    /// </summary>
    public static ElasticBulkResult Empty { get; } = new()
    {
        TotalCount = 0,
        SucceededIds = Array.Empty<string>(),
        Failures = Array.Empty<ElasticBulkItemFailure>()
    };
}
