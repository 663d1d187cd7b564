/*
 * Carries the inputs of one search: optional free text with the fields to match it against,
 * filters, sorts and paging.
 */
namespace BuildingBlocks.NoSql.ElasticSearch.Search;

public sealed record ElasticSearchRequest
{
    public string? SearchText { get; init; }

    public IReadOnlyList<string> SearchFields { get; init; } = Array.Empty<string>();

    public IReadOnlyList<ElasticFilter> Filters { get; init; } = Array.Empty<ElasticFilter>();

    public IReadOnlyList<ElasticSort> Sorts { get; init; } = Array.Empty<ElasticSort>();

    /// <summary>
    /// Pages are numbered from one by default, and nothing here validates Page or PageSize.
    /// </summary>
    public int Page { get; init; } = 1;

    public int PageSize { get; init; } = 20;

    public bool IncludeTotalCount { get; init; } = true;
}
