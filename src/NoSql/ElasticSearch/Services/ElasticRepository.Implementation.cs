/*
 * Stores one entity type in one Elasticsearch index and offers single-document get, exists, index,
 * create, update and delete, a bulk index, paged search, count and delete-everything. Methods that
 * take a key or entity turn it into a string id with IdOf, then send a request through the shared
 * client against IndexName. Unexpected errors pass through Failure, which logs the debug text and
 * returns an ElasticSearchException for the caller to throw. Expected misses (404 on get, update
 * and delete, 409 on create) come back as null or false instead. Search and count share
 * BuildQuery, which turns free text and filters into a bool query, or match_all when there is
 * nothing to apply.
 */
using BuildingBlocks.NoSql.ElasticSearch.Indexing;
using BuildingBlocks.NoSql.ElasticSearch.Search;
using Elastic.Clients.Elasticsearch;
using Elastic.Clients.Elasticsearch.Core.Bulk;
using Elastic.Clients.Elasticsearch.Core.Search;
using Elastic.Clients.Elasticsearch.QueryDsl;
using Elastic.Transport.Products.Elasticsearch;
using Microsoft.Extensions.Logging;
using System.Linq.Expressions;

namespace BuildingBlocks.NoSql.ElasticSearch.Services;

public class ElasticRepository<TEntity, TKey> : IElasticRepository<TEntity, TKey>
    where TEntity : class, IElasticEntity<TKey>
{

    /// <summary>
    /// Upper bound on a search page size; SearchAsync clamps a requested PageSize of 2000 down to
    /// 500.
    /// </summary>
    protected const int MaxPageSize = 500;

    protected ElasticsearchClient Client { get; }
    protected ILogger Logger { get; }
    public string IndexName { get; }

    public ElasticRepository(
        ElasticsearchClient client,
        IElasticIndex<TEntity> index,
        ILoggerFactory loggerFactory)
    {
        Client = client ?? throw new ArgumentNullException(nameof(client));
        ArgumentNullException.ThrowIfNull(index);
        ArgumentNullException.ThrowIfNull(loggerFactory);
        IndexName = index.IndexName;
        // The logger category includes the entity type name, so each closed generic repository
        // logs under its own category.
        Logger = loggerFactory.CreateLogger($"BuildingBlocks.ElasticSearch.ElasticRepository<{typeof(TEntity).Name}>");
    }

    #region read
    /// <summary>
    /// Returns the stored source when found. A miss returns null when the response is valid or the
    /// server reports 404. Any other invalid response throws, including a transport failure with no
    /// server error, because a null Status is not 404.
    /// </summary>
    public virtual async Task<TEntity> GetItemByIdAsync(TKey id, CancellationToken cancellationToken = default)
    {
        var response = await Client.GetAsync<TEntity>(IndexName, IdOf(id), cancellationToken).ConfigureAwait(false);

        if (response.Found)
            return response.Source;

        if (!response.IsValidResponse)
            if (response.ElasticsearchServerError?.Status != 404)
                throw Failure(response, $"get document '{IdOf(id)}'");

        return null;
    }

    /// <summary>
    /// Returns Exists as the client reports it; unlike the other methods it never inspects
    /// IsValidResponse or goes through Failure.
    /// </summary>
    public virtual async Task<bool> IsItemExistsAsync(TKey id, CancellationToken cancellationToken = default)
    {
        var response = await Client.ExistsAsync(IndexName, IdOf(id), cancellationToken).ConfigureAwait(false);
        return response.Exists;
    }
    /// <summary>
    /// Uses the index API, so a document with the same id is replaced whole, or created if absent.
    /// </summary>
    public virtual async Task UpsetsItemAsync(TEntity entity, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entity);

        var response = await Client.IndexAsync(
            entity,
            IndexName,
            IdOf(entity),
            cancellationToken).ConfigureAwait(false);

        if (!response.IsValidResponse)
            throw Failure(response, "index");
    }

    /// <summary>
    /// The create API refuses an id that already exists; that 409 conflict is reported as false
    /// rather than thrown, so callers can tell "already there" from a real failure.
    /// </summary>
    public virtual async Task<bool> CreateItemAsync(TEntity entity, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entity);

        var response = await Client.CreateAsync(
            entity,
            IndexName,
            IdOf(entity),
            cancellationToken).ConfigureAwait(false);

        if (response.IsValidResponse) return true;

        if (response.ElasticsearchServerError?.Status == 409)
            return false;

        throw Failure(response, "create");
    }

    /// <summary>
    /// Sends the entity as a partial doc, so its serialized fields are merged into the stored
    /// document. A missing document (404) yields false instead of creating one.
    /// </summary>
    public virtual async Task<bool> UpdateItemAsync(TEntity entity, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entity);

        var response = await Client.UpdateAsync<TEntity, TEntity>(
            IndexName,
            IdOf(entity),
            u => u.Doc(entity),
            cancellationToken).ConfigureAwait(false);

        if (response.IsValidResponse) return true;

        if (response.ElasticsearchServerError?.Status == 404)
            return false;

        throw Failure(response, "update");
    }

    /// <summary>
    /// A missing document yields false on both paths: a valid response whose Result is NotFound, or
    /// an invalid one with status 404.
    /// </summary>
    public virtual async Task<bool> RemoveItemByIdAsync(TKey id, CancellationToken cancellationToken = default)
    {
        var response = await Client.DeleteAsync(IndexName, IdOf(id), cancellationToken).ConfigureAwait(false);

        if (response.IsValidResponse) return response.Result != Result.NotFound;

        if (response.ElasticsearchServerError?.Status == 404)
            return false;

        throw Failure(response, "delete");
    }

    /// <summary>
    /// An empty collection returns early without a request. Otherwise all entities go to the index
    /// in one bulk request and the per-item results are split into succeeded ids and failures.
    /// </summary>
    public virtual async Task<ElasticBulkResult> BulkUpsetsAsync(IReadOnlyCollection<TEntity> entities,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entities);

        if (entities.Count == 0)
            return ElasticBulkResult.Empty;

        var operations = new BulkOperationsCollection();
        foreach (var entity in entities)
        {
            // Checking inside the build loop means a null entry throws before anything is sent, so
            // no partial bulk write happens.
            ArgumentNullException.ThrowIfNull(entity);
            operations.Add(new BulkIndexOperation<TEntity>(entity) { Id = IdOf(entity) });
        }

        var response = await Client.BulkAsync(new BulkRequest(IndexName) { Operations = operations }, cancellationToken)
            .ConfigureAwait(false);

        // ES-level error (cluster unreachable, mapping conflict on the envelope, …):
        // there are no per-document items to mark as failures, so surface it as an exception.
        if (response.ElasticsearchServerError != null || response.Items == null)
            throw Failure(response, "bulk index");

        // With no item errors, every input id counts as succeeded, in input order.
        if (!response.Errors)
            return new ElasticBulkResult
            {
                TotalCount = entities.Count,
                SucceededIds = entities.Select(IdOf).ToList(),
                Failures = Array.Empty<ElasticBulkItemFailure>()
            };

        // Ordinal set of ids whose items failed. Succeeded ids are the input ids minus this set.
        // For inputs a, b and c where only b failed, SucceededIds is [a, c]. If two inputs share
        // an id and that id fails, both are left out.
        var failedIds = new HashSet<string>(StringComparer.Ordinal);
        var failures = new List<ElasticBulkItemFailure>();
        foreach (var item in response.ItemsWithErrors)
        {
            // An item without an id is recorded under the empty string; IdOf never produces that
            // value, so such a failure removes no entity from SucceededIds.
            var id = item.Id ?? string.Empty;
            failedIds.Add(id);
            failures.Add(new ElasticBulkItemFailure(id, item.Status, item.Error?.Type, item.Error?.Reason));
        }

        return new ElasticBulkResult
        {
            TotalCount = entities.Count,
            SucceededIds = entities.Select(IdOf).Where(id => !failedIds.Contains(id)).ToList(),
            Failures = failures
        };
    }
    #endregion

    #region search

    public virtual async Task<ElasticSearchResult<TEntity>> SearchAsync(
        ElasticSearchRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Page is at least 1 and PageSize lies in 1..MaxPageSize. Page 0 with size 0 becomes page
        // 1, size 1. Page 3 with size 20 gives From = 40.
        var page = Math.Max(1, request.Page);
        var pageSize = Math.Clamp(request.PageSize, 1, MaxPageSize);

        var searchRequest = new SearchRequest(IndexName)
        {
            From = (page - 1) * pageSize,
            Size = pageSize,
            Query = BuildQuery(request),
            TrackTotalHits = request.IncludeTotalCount // true => exact hits.total.value
        };

        // Sorts are applied in list order as plain field sorts; with none, the server's default
        // relevance ordering applies.
        if (request.Sorts.Count > 0)
            searchRequest.Sort = request.Sorts
                .Select(sort => new SortOptions
                {
                    Field = new FieldSort
                    {
                        Field = sort.Field,
                        Order = sort.Ascending ? SortOrder.Asc : SortOrder.Desc
                    }
                }).ToList();

        var response = await Client.SearchAsync<TEntity>(searchRequest, cancellationToken).ConfigureAwait(false);

        if (!response.IsValidResponse)
            throw Failure(response, "search");

        // TotalCount is null unless requested, because only then was exact hit tracking asked for.
        return new ElasticSearchResult<TEntity>
        {
            Items = response.Documents.ToList(),
            Page = page,
            PageSize = pageSize,
            TotalCount = request.IncludeTotalCount ? response.Total : null
        };
    }

    /// <summary>
    /// A null request counts every document in the index; otherwise it counts with the same query
    /// SearchAsync would build.
    /// </summary>
    public virtual async Task<long> CountAsync(ElasticSearchRequest request = null,
        CancellationToken cancellationToken = default)
    {
        var countRequest = new CountRequest(IndexName);
        if (request != null) countRequest.Query = BuildQuery(request);

        var response = await Client.CountAsync(countRequest, cancellationToken).ConfigureAwait(false);

        if (!response.IsValidResponse)
            throw Failure(response, "count");

        return response.Count;
    }
    #endregion

    
    /// <summary>
    /// Delete-by-query with match_all removes documents but keeps the index and its mapping.
    /// Returns the reported deleted count, or 0 when the response has none.
    /// </summary>
    public virtual async Task<long> DeleteAllAsync(CancellationToken cancellationToken = default)
    {
        var response = await Client.DeleteByQueryAsync(new DeleteByQueryRequest(IndexName)
        {
            Query = new MatchAllQuery()
        }, cancellationToken).ConfigureAwait(false);


        if (!response.IsValidResponse)
            throw Failure(response, "delete all");

        return response.Deleted ?? 0;
    }

    /// <summary>
    /// Keys are stringified with ToString; a null key, or one whose text is empty or whitespace,
    /// throws ArgumentException before any request is made.
    /// </summary>
    protected static string IdOf(TKey id)
    {
        var value = id?.ToString();
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException("Document id cannot be null or empty.", nameof(id));
        return value;
    }

    /// <summary>
    /// Callers check the entity for null first; this only reads its Id.
    /// </summary>
    protected static string IdOf(TEntity entity) => IdOf(entity.Id);

    /// <summary>
    /// Returns instead of throwing so each call site writes "throw Failure(...)", which keeps the
    /// throw visible to flow analysis. Every failure is logged once here with operation, index and
    /// debug information.
    /// </summary>
    protected ElasticSearchException Failure(ElasticsearchResponse response, string operation)
    {
        var debug = response.DebugInformation;
        Logger.LogError("Elasticsearch {Operation} failed on index {Index}: {Debug}", operation, IndexName, debug);
        return new ElasticSearchException($"Elasticsearch {operation} failed on index '{IndexName}'.", debug);
    }

    /// <summary>
    /// Free text becomes a multi_match in must, searching SearchFields when given and the server's
    /// default fields otherwise. NotEquals filters become term queries in must_not, and every other
    /// filter goes to must through ToQuery. The lists stay null until needed, so with nothing to
    /// apply the result is match_all.
    /// </summary>
    protected static Query BuildQuery(ElasticSearchRequest request)
    {
        List<Query> must = null;
        List<Query> mustNot = null;

        if (!string.IsNullOrWhiteSpace(request.SearchText))
        {
            var multiMatch = new MultiMatchQuery { Query = request.SearchText };
            if (request.SearchFields.Count > 0)
                multiMatch.Fields = request.SearchFields.ToArray();
            (must ??= []).Add(multiMatch);
        }

        foreach (var filter in request.Filters)
        {
            if (filter.Operator == ElasticFilterOperator.NotEquals)
                (mustNot ??= []).Add(new TermQuery { Field = filter.Field, Value = ToFieldValue(filter.Value) });
            else
                (must ??= []).Add(ToQuery(filter));
        }

        if (must == null && mustNot == null)
            return new MatchAllQuery();

        return new BoolQuery { Must = must, MustNot = mustNot };
    }

    /// <summary>
    /// NotEquals never reaches this switch because BuildQuery diverts it, and here it would hit the
    /// throwing default. Contains wraps the value in wildcards, so "abc" matches "xABCy" because
    /// the match ignores case.
    /// </summary>
    protected static Query ToQuery(ElasticFilter filter)
    {
        return filter.Operator switch
        {
            ElasticFilterOperator.Equals => new TermQuery { Field = filter.Field, Value = ToFieldValue(filter.Value) },
            ElasticFilterOperator.In => new TermsQuery
            {
                Field = filter.Field,
                Terms = new TermsQueryField(ToFieldValues(filter.Value))
            },
            ElasticFilterOperator.Contains => new WildcardQuery
            {
                Field = filter.Field,
                Value = $"*{filter.Value}*",
                CaseInsensitive = true
            },
            ElasticFilterOperator.GreaterThan or ElasticFilterOperator.GreaterThanOrEqual
                or ElasticFilterOperator.LessThan or ElasticFilterOperator.LessThanOrEqual => RangeQuery(filter),
            _ => throw new ArgumentOutOfRangeException(nameof(filter), $"Unsupported operator {filter.Operator}.")
        };
    }

    /// <summary>
    /// Chooses the range kind by runtime type. Dates are normalized to UTC, strings compare as
    /// terms, and any numeric type becomes a double. Strings are matched before the number check,
    /// and any other type, such as bool, throws.
    /// </summary>
    protected static Query RangeQuery(ElasticFilter filter)
    {
        var value = filter.Value ?? throw new ArgumentException($"Range filter on '{filter.Field}' requires a value.", nameof(filter));

        return value switch
        {
            DateTimeOffset dto => DateRange(filter.Field, filter.Operator, dto.UtcDateTime),
            DateTime dt => DateRange(filter.Field, filter.Operator, dt.ToUniversalTime()),
            string s => TermRange(filter.Field, filter.Operator, s),
            _ when IsNumber(value) => NumberRange(filter.Field, filter.Operator, Convert.ToDouble(value)),
            _ => throw new ArgumentException($"Range filter on '{filter.Field}' does not support values of type {value.GetType().Name}.", nameof(filter))
        };
    }

    /// <summary>
    /// Only the four range operators are valid; ToQuery sends nothing else here.
    /// </summary>
    protected static Query DateRange(string field, ElasticFilterOperator op, DateTime value) => op switch
    {
        ElasticFilterOperator.GreaterThan => new DateRangeQuery { Field = field, Gt = value },
        ElasticFilterOperator.GreaterThanOrEqual => new DateRangeQuery { Field = field, Gte = value },
        ElasticFilterOperator.LessThan => new DateRangeQuery { Field = field, Lt = value },
        ElasticFilterOperator.LessThanOrEqual => new DateRangeQuery { Field = field, Lte = value },
        _ => throw new ArgumentOutOfRangeException(nameof(op))
    };

    protected static Query NumberRange(string field, ElasticFilterOperator op, double value) => op switch
    {
        ElasticFilterOperator.GreaterThan => new NumberRangeQuery { Field = field, Gt = value },
        ElasticFilterOperator.GreaterThanOrEqual => new NumberRangeQuery { Field = field, Gte = value },
        ElasticFilterOperator.LessThan => new NumberRangeQuery { Field = field, Lt = value },
        ElasticFilterOperator.LessThanOrEqual => new NumberRangeQuery { Field = field, Lte = value },
        _ => throw new ArgumentOutOfRangeException(nameof(op))
    };

    protected static Query TermRange(string field, ElasticFilterOperator op, string value) => op switch
    {
        ElasticFilterOperator.GreaterThan => new TermRangeQuery { Field = field, Gt = value },
        ElasticFilterOperator.GreaterThanOrEqual => new TermRangeQuery { Field = field, Gte = value },
        ElasticFilterOperator.LessThan => new TermRangeQuery { Field = field, Lt = value },
        ElasticFilterOperator.LessThanOrEqual => new TermRangeQuery { Field = field, Lte = value },
        _ => throw new ArgumentOutOfRangeException(nameof(op))
    };

    /// <summary>
    /// Integers widen to long, and float and decimal become double. DateTime is converted to UTC,
    /// treating an Unspecified kind as local, then written in round-trip "o" format. Enums are sent
    /// by name, and unknown types by their ToString text.
    /// </summary>
    protected static FieldValue ToFieldValue(object value) => value switch
    {
        null => FieldValue.Null,
        string s => FieldValue.String(s),
        bool b => FieldValue.Boolean(b),
        int i => FieldValue.Long(i),
        long l => FieldValue.Long(l),
        float f => FieldValue.Double(f),
        double d => FieldValue.Double(d),
        decimal m => FieldValue.Double((double)m),
        DateTime dt => FieldValue.String(dt.ToUniversalTime().ToString("o")),
        DateTimeOffset dto => FieldValue.String(dto.UtcDateTime.ToString("o")),
        Guid g => FieldValue.String(g.ToString()),
        Enum e => FieldValue.String(e.ToString()),
        _ => FieldValue.String(value.ToString())
    };

    /// <summary>
    /// Strings are IEnumerable of char, so they are excluded to stay one term rather than splitting
    /// into characters. Any other single value becomes a one-item list.
    /// </summary>
    protected static List<FieldValue> ToFieldValues(object value) => value switch
    {
        System.Collections.IEnumerable enumerable and not string => enumerable.Cast<object>().Select(ToFieldValue)
            .ToList(),
        _ => [ToFieldValue(value)]
    };

    /// <summary>
    /// Covers the built-in numeric types only; bool and char are not numbers here, so RangeQuery
    /// rejects them.
    /// </summary>
    protected static bool IsNumber(object value) => value is sbyte or byte or short or ushort or int or uint or long
        or ulong or float or double or decimal;
}
