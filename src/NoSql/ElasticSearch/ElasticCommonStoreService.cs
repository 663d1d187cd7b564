/*
 * Stores entities in one Elasticsearch index under string ids, by two routes: direct document
 * calls on the client (get, exists, index, create, update, delete, bulk, search, count,
 * delete-by-query), and an ES|QL queryable that the generic base service filters, orders and
 * pages. Search and count requests become a bool query through BuildQuery, which sends each filter
 * to ToQuery and range filters on to a typed range builder. Failing responses go through Failure,
 * which logs the debug information and returns an exception that the caller throws. The base's
 * add, update and delete hooks call CreateItemAsync, UpdateItemAsync and RemoveItemByIdAsync, so
 * those methods' error rules also apply there.
 */
using App.Grpc.Protobuf.Common.v1.DTO;

using BuildingBlocks.Abstractions.Persistence;
using BuildingBlocks.EFCore.EFQuery;
using BuildingBlocks.Exceptions;
using BuildingBlocks.Grpcs;
using BuildingBlocks.NoSql.ElasticSearch.Indexing;
using BuildingBlocks.NoSql.ElasticSearch.Search;

using Elastic.Clients.Elasticsearch;
using Elastic.Clients.Elasticsearch.Core.Bulk;
using Elastic.Clients.Elasticsearch.QueryDsl;
using Elastic.Esql.Core;
using Elastic.Esql.Extensions;
using Elastic.Transport.Products.Elasticsearch;

using Microsoft.Extensions.Logging;

using System.Linq.Expressions;

namespace BuildingBlocks.NoSql.ElasticSearch;

/// <summary>
/// Ids are strings and TEntity fills all four of the base's other type arguments, so every
/// projection default is the entity itself.
/// </summary>
public class ElasticCommonStoreService<TEntity>(
    ILogger<ElasticCommonStoreService<TEntity>> logger,
    IServiceProvider serviceProvider,
    ElasticsearchClient client,
    IElasticIndex<TEntity> index)
    : AbstractGenericQueryableCommonStoreService<TEntity, string, TEntity, TEntity, TEntity>(logger, serviceProvider),
        IElasticRepository<TEntity, string>
    where TEntity : class, IElasticEntity<string>, ICustomGrpcResponseData {
    /// <summary>
    /// A null client fails construction at once rather than on the first request.
    /// </summary>
    protected ElasticsearchClient Client { get; } = client ?? throw new ArgumentNullException(nameof(client));

    /// <summary>
    /// The index name is read once from the injected index, and every call in this class targets
    /// it; a null index throws during construction.
    /// </summary>
    public string IndexName { get; } = index is null ? throw new ArgumentNullException(nameof(index)) : index.IndexName;

    public virtual async Task<TEntity?> GetItemByIdAsync(string id, CancellationToken cancellationToken = default) {
        // IdOf rejects a null or whitespace id with ArgumentException before any request is sent.
        var response = await Client.GetAsync<TEntity>(IndexName, IdOf(id), cancellationToken)
                                   .ConfigureAwait(false);

        if (response.Found) {
            return response.Source;
        }

        // A missing document gives null in two cases: a valid response with Found false, or a
        // server error with status 404. Any other failure is logged and thrown.
        return response.IsValidResponse
                   ? null
                   : response.ElasticsearchServerError?.Status == 404
                       ? null
                       : throw Failure(response, $"get document '{IdOf(id)}'");
    }

    public virtual async Task<bool> IsItemExistsAsync(string id, CancellationToken cancellationToken = default) {
        var response = await Client.ExistsAsync(IndexName, IdOf(id), cancellationToken)
                                   .ConfigureAwait(false);

        // Only Exists is read here, so this method raises no Elasticsearch failure of its own; any
        // response without Exists set yields false.
        return response.Exists;
    }

    /// <summary>
    /// The index API writes the whole document under its id, creating it or replacing one already
    /// stored.
    /// </summary>
    public virtual async Task UpsetsItemAsync(TEntity entity, CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(entity);

        var response = await Client.IndexAsync(
                                       entity,
                                       IndexName,
                                       IdOf(entity),
                                       cancellationToken)
                                   .ConfigureAwait(false);

        if (!response.IsValidResponse) {
            throw Failure(response, "index");
        }
    }

    /// <summary>
    /// The create API refuses an id that is already stored, and that conflict is thrown like any
    /// other failure, so this method returns true or throws; it never returns false.
    /// </summary>
    public virtual async Task<bool> CreateItemAsync(TEntity entity, CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(entity);

        var response = await Client.CreateAsync(
                                       entity,
                                       IndexName,
                                       IdOf(entity),
                                       cancellationToken)
                                   .ConfigureAwait(false);

        return response.IsValidResponse ? true : throw Failure(response, "create");
    }

    public virtual async Task<bool> UpdateItemAsync(TEntity entity, CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(entity);

        // Doc(entity) sends a partial update that merges the entity's fields into the stored
        // document instead of replacing it.
        var response = await Client.UpdateAsync<TEntity, TEntity>(
                                       IndexName,
                                       IdOf(entity),
                                       u => u.Doc(entity),
                                       cancellationToken)
                                   .ConfigureAwait(false);

        if (response.IsValidResponse) {
            return true;
        }

        // Failure runs before the 404 check, so a missing document is logged as an error even
        // though it is rethrown as NotFoundException.
        var exception = Failure(response, "update");

        return response.ElasticsearchServerError?.Status == 404
                   ? throw new NotFoundException(exception.Message, 404)
                   : throw exception;
    }

    public virtual async Task<bool> RemoveItemByIdAsync(string id, CancellationToken cancellationToken = default) {
        var response = await Client.DeleteAsync(IndexName, IdOf(id), cancellationToken)
                                   .ConfigureAwait(false);

        // A delete counts as done only when the response is valid and its result is not NotFound.
        // The method never returns false.
        if (response.IsValidResponse && response.Result != Result.NotFound) {
            return true;
        }

        var exception = Failure(response, "delete");

        // A NotFound result and a 404 server status both become NotFoundException with status 404
        // and Failure's message; every other failure is thrown as is.
        return response.Result == Result.NotFound || response.ElasticsearchServerError?.Status == 404
                   ? throw new NotFoundException(exception.Message, 404)
                   : throw exception;
    }

    public virtual async Task<ElasticBulkResult> BulkUpsetsAsync(
        IReadOnlyCollection<TEntity> entities,
        CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(entities);

        // An empty collection returns ElasticBulkResult.Empty without contacting the server.
        if (entities.Count == 0) {
            return ElasticBulkResult.Empty;
        }

        var operations = new BulkOperationsCollection();

        foreach (var entity in entities) {
            // A null entity or a blank id throws while the operations are still being built, so
            // nothing is sent for any of the batch.
            ArgumentNullException.ThrowIfNull(entity);
            operations.Add(new BulkIndexOperation<TEntity>(entity) {
                Id = IdOf(entity)
            });
        }

        var response = await Client.BulkAsync(
                                       new BulkRequest(IndexName) {
                                           Operations = operations
                                       }, cancellationToken)
                                   .ConfigureAwait(false);

        // Only request-level failures throw here. Failures of single items are reported in the
        // result below.
        if (response.ElasticsearchServerError is not null || response.Items is null) {
            throw Failure(response, "bulk index");
        }

        // Errors false means every item succeeded, so every input id is reported as succeeded.
        if (!response.Errors) {
            return new ElasticBulkResult {
                TotalCount = entities.Count,
                SucceededIds = [.. entities.Select(IdOf)],
                Failures = []
            };
        }

        // Example: inputs a, b and c, where only b fails, give SucceededIds [a, c] and one
        // failure. If an id appears twice in the input and one copy fails, both copies drop out of
        // SucceededIds. A failed item with no id is recorded as an empty string, which IdOf never
        // lets an entity id equal.
        var failedIds = new HashSet<string>(StringComparer.Ordinal);
        var failures = new List<ElasticBulkItemFailure>();

        foreach (var item in response.ItemsWithErrors) {
            var id = item.Id ?? string.Empty;
            _ = failedIds.Add(id);
            failures.Add(new ElasticBulkItemFailure(id, item.Status, item.Error?.Type, item.Error?.Reason));
        }

        return new ElasticBulkResult {
            TotalCount = entities.Count,
            SucceededIds = [.. entities.Select(IdOf).Where(id => !failedIds.Contains(id))],
            Failures = failures
        };
    }

    public virtual async Task<ElasticSearchResult<TEntity>> SearchAsync(
        ElasticSearchRequest request,
        CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(request);

        // Page is at least 1 and page size is held to 1 through 500; a size of 0 becomes 1 and
        // 1000 becomes 500.
        var page = Math.Max(1, request.Page);
        var pageSize = Math.Clamp(request.PageSize, 1, 500);

        // From skips whole earlier pages: page 3 at size 20 starts at hit 40. Total hits are
        // tracked only when asked for.
        var searchRequest = new SearchRequest(IndexName) {
            From = (page - 1) * pageSize,
            Size = pageSize,
            Query = BuildQuery(request),
            TrackTotalHits = request.IncludeTotalCount
        };

        if (request.Sorts.Count > 0) {
            // Sorts are applied in request order, each on a field with ascending or descending
            // order.
            searchRequest.Sort = [.. request.Sorts.Select(sort => new SortOptions {
                Field = new FieldSort {
                    Field = sort.Field,
                    Order = sort.Ascending ? SortOrder.Asc : SortOrder.Desc
                }
            })];
        }

        var response = await Client.SearchAsync<TEntity>(searchRequest, cancellationToken)
                                   .ConfigureAwait(false);

        // TotalCount stays null unless the request asked for it, even though the response carries
        // a total.
        return !response.IsValidResponse
            ? throw Failure(response, "search")
            : new ElasticSearchResult<TEntity> {
                Items = [.. response.Documents],
                TotalCount = request.IncludeTotalCount ? response.Total : null,
                Page = page,
                PageSize = pageSize
            };
    }

    public virtual async Task<long> CountAsync(ElasticSearchRequest? request = null,
        CancellationToken cancellationToken = default) {
        // With no request the count covers the whole index; otherwise it uses the same query as
        // SearchAsync.
        var countRequest = new CountRequest(IndexName);
        if (request is not null) {
            countRequest.Query = BuildQuery(request);
        }

        var response = await Client.CountAsync(countRequest, cancellationToken)
                                   .ConfigureAwait(false);

        return response.IsValidResponse ? response.Count : throw Failure(response, "count");
    }

    public virtual async Task<long> DeleteAllAsync(CancellationToken cancellationToken = default) {
        var response = await Client.DeleteByQueryAsync(new DeleteByQueryRequest(IndexName) {
            Query = new MatchAllQuery()
        }, cancellationToken).ConfigureAwait(false);

        // A valid response without a Deleted figure reports 0.
        return response.IsValidResponse ? response.Deleted ?? 0 : throw Failure(response, "delete all");
    }

    /// <summary>
    /// Search text becomes a multi_match in must. NotEquals filters become term queries in
    /// must_not, and every other filter goes through ToQuery into must. Example: text "red" with a
    /// NotEquals filter on status gives a bool with one must and one must_not clause. With no text
    /// and no filters the result is match_all.
    /// </summary>
    protected static Query BuildQuery(ElasticSearchRequest request) {
        List<Query>? must = null;
        List<Query>? mustNot = null;

        if (!string.IsNullOrWhiteSpace(request.SearchText)) {
            var multiMatch = new MultiMatchQuery {
                Query = request.SearchText
            };

            // With no search fields the multi_match names no fields, so the server's default
            // fields are searched.
            if (request.SearchFields.Count > 0) {
                multiMatch.Fields = request.SearchFields.ToArray();
            }

            (must ??= []).Add(multiMatch);
        }

        foreach (var filter in request.Filters) {
            if (filter.Operator == ElasticFilterOperator.NotEquals) {
                (mustNot ??= []).Add(new TermQuery {
                    Field = filter.Field,
                    Value = ToFieldValue(filter.Value)
                });
            }
            else {
                (must ??= []).Add(ToQuery(filter));
            }
        }

        return must is null && mustNot is null
            ? new MatchAllQuery()
            : new BoolQuery {
                Must = must,
                MustNot = mustNot
            };
    }

    /// <summary>
    /// Contains wraps the value in wildcards and matches regardless of case; a null value gives the
    /// pattern "**". NotEquals is not handled here and would throw, which is why BuildQuery routes
    /// it to must_not itself.
    /// </summary>
    protected static Query ToQuery(ElasticFilter filter) => filter.Operator switch {
        ElasticFilterOperator.Equals => new TermQuery {
            Field = filter.Field,
            Value = ToFieldValue(filter.Value)
        },
        ElasticFilterOperator.In => new TermsQuery {
            Field = filter.Field,
            Terms = new TermsQueryField(ToFieldValues(filter.Value))
        },
        ElasticFilterOperator.Contains => new WildcardQuery {
            Field = filter.Field,
            Value = $"*{filter.Value}*",
            CaseInsensitive = true
        },
        ElasticFilterOperator.GreaterThan or
            ElasticFilterOperator.GreaterThanOrEqual or
            ElasticFilterOperator.LessThan or
            ElasticFilterOperator.LessThanOrEqual => RangeQuery(filter),
        _ => throw new ArgumentOutOfRangeException(nameof(filter), $"Unsupported operator {filter.Operator}.")
    };

    protected static Query RangeQuery(ElasticFilter filter) {
        var value = filter.Value ?? throw new ArgumentException(
            $"Range filter on '{filter.Field}' requires a value.", nameof(filter));

        // Dates are converted to UTC first: DateTimeOffset through its UTC value and DateTime
        // through ToUniversalTime. Strings give a lexical term range. Built-in numeric types are
        // widened to double. Any other type throws.
        return value switch {
            DateTimeOffset offset => DateRange(filter.Field, filter.Operator, offset.UtcDateTime),
            DateTime dateTime => DateRange(filter.Field, filter.Operator, dateTime.ToUniversalTime()),
            string str => TermRange(filter.Field, filter.Operator, str),
            _ when IsNumber(value) => NumberRange(filter.Field, filter.Operator, Convert.ToDouble(value)),
            _ => throw new ArgumentException(
                $"Range filter on '{filter.Field}' does not support values of type {value.GetType().Name}.", nameof(filter))
        };
    }

    /// <summary>
    /// Only the four range operators are accepted; any other operator throws.
    /// </summary>
    protected static Query DateRange(string field, ElasticFilterOperator op, DateTime value) => op switch {
        ElasticFilterOperator.GreaterThan => new DateRangeQuery { Field = field, Gt = value },
        ElasticFilterOperator.GreaterThanOrEqual => new DateRangeQuery { Field = field, Gte = value },
        ElasticFilterOperator.LessThan => new DateRangeQuery { Field = field, Lt = value },
        ElasticFilterOperator.LessThanOrEqual => new DateRangeQuery { Field = field, Lte = value },
        _ => throw new ArgumentOutOfRangeException(nameof(op))
    };

    /// <summary>
    /// Numbers arrive here already converted to double.
    /// </summary>
    protected static Query NumberRange(string field, ElasticFilterOperator op, double value) => op switch {
        ElasticFilterOperator.GreaterThan => new NumberRangeQuery { Field = field, Gt = value },
        ElasticFilterOperator.GreaterThanOrEqual => new NumberRangeQuery { Field = field, Gte = value },
        ElasticFilterOperator.LessThan => new NumberRangeQuery { Field = field, Lt = value },
        ElasticFilterOperator.LessThanOrEqual => new NumberRangeQuery { Field = field, Lte = value },
        _ => throw new ArgumentOutOfRangeException(nameof(op))
    };

    /// <summary>
    /// String bounds compare as terms, so "10" sorts before "9".
    /// </summary>
    protected static Query TermRange(string field, ElasticFilterOperator op, string value) => op switch {
        ElasticFilterOperator.GreaterThan => new TermRangeQuery { Field = field, Gt = value },
        ElasticFilterOperator.GreaterThanOrEqual => new TermRangeQuery { Field = field, Gte = value },
        ElasticFilterOperator.LessThan => new TermRangeQuery { Field = field, Lt = value },
        ElasticFilterOperator.LessThanOrEqual => new TermRangeQuery { Field = field, Lte = value },
        _ => throw new ArgumentOutOfRangeException(nameof(op))
    };

    /// <summary>
    /// Floats and decimals are sent as doubles. DateTime and DateTimeOffset become UTC round-trip
    /// ("o") strings. Guids and enums become their strings, and any other type uses ToString.
    /// </summary>
    protected static FieldValue ToFieldValue(object? value) => value switch {
        null => FieldValue.Null,
        string s => s,
        bool b => b,
        int i => i,
        long l => l,
        float f => (double)f,
        double d => d,
        decimal m => (double)m,
        DateTime dt => FieldValue.String(dt.ToUniversalTime().ToString("o")),
        DateTimeOffset dto => FieldValue.String(dto.UtcDateTime.ToString("o")),
        Guid g => g.ToString(),
        Enum e => e.ToString(),
        _ => value.ToString()
    };

    protected static List<FieldValue> ToFieldValues(object? value) {
        // A string is an IEnumerable of chars but is kept as one value. Any other collection
        // expands into one value per element, and a non-collection gives a one-element list.
        return value is System.Collections.IEnumerable enumerable and not string
            ? [.. enumerable.Cast<object?>().Select(ToFieldValue)]
            : [ToFieldValue(value)];
    }

    /// <summary>
    /// Only the built-in numeric primitives and decimal count as numbers; any other numeric-like
    /// type falls through to the error in RangeQuery.
    /// </summary>
    protected static bool IsNumber(object value) => value is sbyte or byte or short or ushort or int or uint or long
        or ulong
        or float or double or decimal;

    /// <summary>
    /// Every document call passes its id through here, so a blank id never reaches the server.
    /// </summary>
    protected static string IdOf(string id) => string.IsNullOrWhiteSpace(id)
        ? throw new ArgumentException("Document id cannot be null or empty.", nameof(id))
        : id!;

    protected static string IdOf(TEntity entity) => IdOf(entity.Id);

    /// <summary>
    /// Logs the operation, index and debug information, then returns the exception rather than
    /// throwing it, so callers can throw it or wrap it.
    /// </summary>
    protected ElasticSearchException Failure(ElasticsearchResponse response, string operation) {
        var debug = response.DebugInformation;
        _logger.LogError(
            "Elasticsearch {Operation} failed on index {Index}: {Debug}", operation, IndexName, debug);

        return new ElasticSearchException($"Elasticsearch {operation} failed on index '{IndexName}'.", debug);
    }

    #region AbstractGenericQueryableCommonStoreService

    protected override async Task<long> InternalCountAsync<TProjection>(IQueryable<TProjection> query,
        CancellationToken cancellationToken = default) {
        // The cast needs a query built from GetQuery; any other IQueryable fails with
        // InvalidCastException. The same holds for the two methods below.
        return await ((IEsqlQueryable<TProjection>)query).CountAsync(cancellationToken);
    }

    protected override async Task<List<TProjection>> InternalToListAsync<TProjection>(
        IQueryable<TProjection> query,
        CancellationToken cancellationToken = default) {
        return await ((IEsqlQueryable<TProjection>)query).ToListAsync(cancellationToken);
    }

    protected override async Task<TProjection?> InternalFirstOrDefaultAsync<TProjection>(IQueryable<TProjection> query,
        CancellationToken cancellationToken = default) where TProjection : default {
        return await ((IEsqlQueryable<TProjection>)query).FirstOrDefaultAsync(cancellationToken);
    }

    public override IQueryable<TEntity> GetQuery() {
        // Every base query starts from an ES|QL FROM on this service's index.
        return Client.Esql.CreateQuery<TEntity>().From(IndexName);
    }

    /// <summary>
    /// The id is also the text. Written as TRIM(id): a plain second use of the id renders a RENAME that
    /// leaves no id column to keep.
    /// </summary>
    protected override IQueryable<CommonLookupResDto> QueryProjectToLookup(IQueryable<TEntity> query) =>
        query.Select(e => new CommonLookupResDto { Id = e.Id, Text = e.Id.Trim() });

    /// <summary>
    /// ES|QL cannot translate the base's object.Equals, so the id is compared with ==.
    /// </summary>
    protected override Task<TProjection?> InternalGetByIdAsync<TProjection>(CommonActionByIdReqDto req,
        CancellationToken cancellationToken = default) where TProjection : default {
        var id = req.Id;
        return InternalFirstOrDefaultAsync(QueryProjectToType<TProjection>(GetQuery().Where(e => e.Id == id)), cancellationToken);
    }

    /// <summary>
    /// ES|QL has no Skip: the rows up to the end of the page are read (LIMIT) and the earlier pages
    /// dropped here. Page size and index follow the base's rules.
    /// </summary>
    protected override async Task<TPageProjection> InternalGetPageAsync<TPageProjection, TProjection>(
        CommonGetPageReqDto req, CancellationToken cancellationToken = default) {
        var result = new TPageProjection();
        // The total is counted over the filtered and ordered query before any LIMIT is applied.
        var query = GetQuery().ApplyFilters(req.GetMergedFiltersV1NV3ToV3()).ApplyOrders(req.Orders, _logger);
        result.TotalCount = await InternalCountAsync(QueryProjectToType<TProjection>(query), cancellationToken);
        // Sizes 1 through 499 are kept and anything else becomes 10, so 500 falls back to 10. A
        // page index of 0 or less becomes 1.
        var (pageSize, pageIndex) = (req.PageSize is > 0 and < 500 ? req.PageSize : 10, req.PageIndex <= 0 ? 1 : req.PageIndex);
        // Example: size 20 and page 3 read 60 rows and keep rows 41 to 60, so the rows read grow
        // with the page index.
        var items = await InternalToListAsync(QueryProjectToType<TProjection>(query.Take(pageIndex * pageSize)), cancellationToken);
        result.Items.AddRange(items.Skip((pageIndex - 1) * pageSize));
        return result;
    }

    public override IAsyncEnumerable<TProjection> StreamItemsPageAsync<TProjection>(CommonGetPageReqDto req,
        CancellationToken cancellationToken = default) {
        // Uses the same size and index rules as InternalGetPageAsync, but skips the earlier rows
        // while streaming instead of after a full read.
        var (pageSize, pageIndex) = (req.PageSize is > 0 and < 500 ? req.PageSize : 10, req.PageIndex <= 0 ? 1 : req.PageIndex);
        var query = GetQuery().ApplyFilters(req.GetMergedFiltersV1NV3ToV3()).ApplyOrders(req.Orders, _logger);
        return InternalAsAsyncEnumerable(QueryProjectToType<TProjection>(query.Take(pageIndex * pageSize)), cancellationToken)
            .Skip((pageIndex - 1) * pageSize);
    }

    protected override async Task<TEntity> InternalAddAsync(TEntity req, CancellationToken cancellationToken = default) {
        // Adding goes through create, so an id already stored throws instead of overwriting. The
        // caller gets back the instance it passed in.
        await CreateItemAsync(req, cancellationToken);

        return req;
    }

    protected override async Task InternalDeleteAsync(CommonActionByIdReqDto req,
        CancellationToken cancellationToken = default) {
        // Deleting an id that is not stored throws NotFoundException through RemoveItemByIdAsync.
        await RemoveItemByIdAsync(req.Id, cancellationToken);
    }

    protected override async Task<TEntity?> InternalUpdateAsync(TEntity req,
        CancellationToken cancellationToken = default) {
        // The instance passed in is returned, not the merged document stored on the server.
        await UpdateItemAsync(req, cancellationToken);

        return req;
    }

    #endregion
}
