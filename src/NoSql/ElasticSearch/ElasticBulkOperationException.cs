/*
 * Turns a failed bulk result into an exception counting failed versus total items.
 */
using BuildingBlocks.NoSql.ElasticSearch.Services;

namespace BuildingBlocks.NoSql.ElasticSearch;

public sealed class ElasticBulkOperationException : ElasticSearchException
{
    public ElasticBulkOperationException(ElasticBulkResult result)
        : base($"Elasticsearch bulk operation failed for {result.Failures.Count} of {result.TotalCount} item(s).")
    {
        Result = result;
        // Failures sharing an id merge into one entry; each text falls back from Reason to
        // ErrorType to empty.
        Errors = result.Failures.GroupBy(f => f.Id)
            .ToDictionary(g => g.Key, g => g.Select(f => f.Reason ?? f.ErrorType ?? string.Empty).ToArray());
    }

    public ElasticBulkResult Result { get; }
}
