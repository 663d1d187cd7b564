/*
 * Holds one page of hits with the paging it was requested with and an optional total count.
 */
namespace BuildingBlocks.NoSql.ElasticSearch.Search;

public sealed record ElasticSearchResult<TEntity>
{
    public required IReadOnlyList<TEntity> Items { get; init; }

    public required int Page { get; init; }

    public required int PageSize { get; init; }

    public long? TotalCount { get; init; }

    /// <summary>
    /// Rounds up, so 45 hits at PageSize 20 gives 3 pages; a missing or zero total gives 0.
    /// </summary>
    public int TotalPages =>
        TotalCount.HasValue && TotalCount.Value > 0
            ? (int)Math.Ceiling((double)TotalCount.Value / PageSize)
            : 0;

    /// <summary>
    /// Empty sets TotalCount to 0 rather than null, so TotalPages is 0.
    /// </summary>
    public static ElasticSearchResult<TEntity> Empty(int page, int pageSize) =>
        new()
        {
            Items = Array.Empty<TEntity>(),
            Page = page,
            PageSize = pageSize,
            TotalCount = 0
        };
}
