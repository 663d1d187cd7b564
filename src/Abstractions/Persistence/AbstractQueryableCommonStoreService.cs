using System.Runtime.CompilerServices;
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.EFCore.EFQuery;
using BuildingBlocks.Exceptions;
using BuildingBlocks.Grpcs;
using BuildingBlocks.Web;
using Mapster;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.Extensions.Logging;

namespace BuildingBlocks.Abstractions.Persistence;

/// <summary>
/// Abstract base class for queryable common store services that provides query-based data access operations
/// </summary>
/// <typeparam name="TEntity">The domain entity type</typeparam>
/// <typeparam name="TKey">The entity key type</typeparam>
/// <typeparam name="TEntityResData">The response data type for a single entity</typeparam>
/// <typeparam name="TEntityResMessage">The response message type for a single entity</typeparam>
/// <typeparam name="TListEntityResData">The response data type for entity lists</typeparam>
/// <typeparam name="TListEntityResMessage">The response message type for entity lists</typeparam>
/// <typeparam name="TPageEntityResData">The response data type for paginated results</typeparam>
/// <typeparam name="TPageEntityResMessage">The response message type for paginated results</typeparam>
/// <typeparam name="TAddEntityReqMessage">The request message type for adding entities</typeparam>
/// <typeparam name="TUpdateEntityReqMessage">The request message type for updating entities</typeparam>
public abstract class AbstractQueryableCommonStoreService<TEntity, TKey, TEntityResData, TEntityResMessage, TListEntityResData, TListEntityResMessage,
    TPageEntityResData, TPageEntityResMessage, TAddEntityReqMessage, TUpdateEntityReqMessage>(
    ILogger logger,
    IServiceProvider serviceProvider)
    : AbstractCommonStoreService<TEntity, TKey, TEntityResData, TEntityResMessage, TListEntityResData, TListEntityResMessage,
            TPageEntityResData, TPageEntityResMessage, TAddEntityReqMessage, TUpdateEntityReqMessage>(logger, serviceProvider),
        ICommonReadStoreService<TEntityResData, TEntityResMessage, TListEntityResData, TListEntityResMessage, TPageEntityResData, TPageEntityResMessage>
    where TEntity : class, IHasIdProp<TKey>, ICustomGrpcResponseData
    where TEntityResData : ICustomGrpcResponseData

    where TEntityResMessage : ICustomGrpcResponseMessageWithDataGeneric<TEntityResData>, new()
    where TListEntityResData : ICustomGrpcResponseListDto<TEntityResData>, new()
    where TListEntityResMessage : ICustomGrpcResponseMessageList<TListEntityResData, TEntityResData>, new()

    where TPageEntityResData : ICustomGrpcResponsePageDto<TEntityResData>, new()
    where TPageEntityResMessage : ICustomGrpcResponseMessagePage<TPageEntityResData, TEntityResData>, new()
{
    /// <summary>
    /// Gets the base query for the entity type
    /// </summary>
    /// <returns>Base IQueryable instance</returns>
    public abstract IQueryable<TEntity> GetQuery();

    /// <summary>
    /// Projects the base entity query to a Lookup DTO. Implementing services must provide this projection.
    /// This is used for backward compatibility when projecting to CommonLookupResDto.
    /// </summary>
    /// <remarks>
    /// IMPORTANT: You MUST return a NEW IQueryable instance from .Select().
    /// DO NOT use `query.Cast&lt;&gt;()`, as it will NOT translate to the database.
    ///
    /// CORRECT example: return query.Select(x => new CommonLookupResDto { ... });
    /// INCORRECT example: return query.Cast&lt;CommonLookupResDto&gt;(); // This will fail with a InvalidCastException
    /// </remarks>
    protected abstract IQueryable<CommonLookupResDto> QueryProjectToLookup(IQueryable<TEntity> query);

    /// <summary>
    /// Turns the request's string id into the entity key with the mapper.
    /// </summary>
    protected virtual TKey MapId(string id) => _mapper.Value.Map<TKey>(id);

    /// <summary>
    /// Executes a projected query (with Select) and returns results as a list.
    /// The query has already been projected via ProjectTo before execution.
    /// </summary>
    /// <typeparam name="TProjection">The projected type</typeparam>
    /// <param name="query">The projected IQueryable</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of projected items</returns>
    protected virtual async Task<List<TProjection>> InternalToListAsync<TProjection>(
        IQueryable<TProjection> query,
        CancellationToken cancellationToken = default)
    {
        // The whole result is buffered in memory; for large reads the streaming methods avoid
        // holding every row at once.
        return await query.ToAsyncEnumerable().ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Executes a projected query (with Select) as an async stream.
    /// The query has already been projected via ProjectTo before execution.
    /// </summary>
    /// <typeparam name="TProjection">The projected type</typeparam>
    /// <param name="query">The projected IQueryable</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Async enumerable of projected items</returns>
    protected virtual async IAsyncEnumerable<TProjection> InternalAsAsyncEnumerable<TProjection>(
        IQueryable<TProjection> query,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Nothing runs here; the query executes only when the caller starts enumerating, and the
        // cancellation token is checked between items.
        await foreach (var item in query.ToAsyncEnumerable().WithCancellation(cancellationToken))
        {
            cancellationToken.ThrowIfCancellationRequested();
            yield return item;
        }
    }

    /// <summary>
    /// Executes a projected query (with Select) and returns the first result or null.
    /// The query has already been projected via ProjectTo before execution.
    /// </summary>
    /// <typeparam name="TProjection">The projected type</typeparam>
    /// <param name="query">The projected IQueryable</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>First item or null</returns>
    protected virtual async Task<TProjection?> InternalFirstOrDefaultAsync<TProjection>(
        IQueryable<TProjection> query,
        CancellationToken cancellationToken = default)
    {
        // Without an OrderBy the "first" row depends on the order the store returns rows in; by-id
        // reads expect at most one match.
        return await query.ToAsyncEnumerable().FirstOrDefaultAsync(cancellationToken);
    }

    /// <summary>
    /// Executes a projected query (with Select) and returns the count of items.
    /// The query has already been projected via ProjectTo before execution.
    /// </summary>
    /// <typeparam name="TProjection">The projected type</typeparam>
    /// <param name="query">The projected IQueryable</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Count of items</returns>
    protected virtual async Task<long> InternalCountAsync<TProjection>(
        IQueryable<TProjection> query,
        CancellationToken cancellationToken = default)
    {

        // LongCount is used so TotalCount can hold counts past the int range.
        return await query.ToAsyncEnumerable().LongCountAsync(cancellationToken);
    }

    /// <summary>
    /// Projects the base entity query to a result item type with explicit Select statement.
    /// Efficient implementation: checks if TResItem matches TEntity first, and passes through directly
    /// if they match (no Select over Select). Otherwise, uses ProjectToType extension with Mapster's
    /// automatic mapping and configured TypeAdapterConfig based on main type.
    /// </summary>
    /// <remarks>
    /// IMPLEMENTATION NOTE: Uses Mapster's ProjectToType extension method which automatically
    /// uses the configured TypeAdapterConfig (TypeAdapterConfig&lt;TEntity, TResItem&gt;.Config)
    /// for the main type, avoiding over-Select situations where the entity is already being projected.
    ///
    /// ProjectToType automatically uses the configured config from
    /// TypeAdapterConfig&lt;TEntity, TResItem&gt;.Config, ensuring consistent mapping behavior based on main type.
    ///
    /// Special backward compatibility:
    /// - When TResItem is CommonLookupResDto, uses QueryProjectToLookup for explicit mapping
    /// </remarks>
    protected virtual IQueryable<TResItem> QueryProjectToType<TResItem>(IQueryable<TEntity> query)
    {
        // First check: if TResItem already matches TEntity, pass through without projection
        // This prevents over-Select situations where the query already returns entities
        if (query is IQueryable<TResItem> passThrough)
        {
            // Returning the same query adds no Select, so an entity-typed projection reads the
            // entity rows as they come from GetQuery.
            return passThrough;
        }

        // Lookup projections take the explicit QueryProjectToLookup path instead of the general
        // Mapster mapping, so every service controls its own lookup shape.
        var lookupProject = typeof(TResItem) == typeof(CommonLookupResDto);
        if (lookupProject)
        {
            // The double cast through object is needed because the compiler cannot prove that
            // TResItem is CommonLookupResDto; the typeof check above guarantees it at runtime, so
            // this cast cannot fail.
            return (IQueryable<TResItem>)(object)QueryProjectToLookup(query);
        }


        // Any other type goes through Mapster's ProjectToType, which builds the Select from the
        // mapping configured for TEntity to TResItem.
        return query.ProjectToType<TResItem>();
    }

    /// <summary>
    /// Gets an entity by identifier using PrimaryConstructor base methods with optional query customization
    /// </summary>
    /// <typeparam name="TProjection">The projected result type</typeparam>
    /// <param name="req">Request object containing the identifier and optional query parameters</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>The queried entity or null</returns>
    /// <remarks>
    /// See <see cref="GetQuery"/> for guidance on applying customizations to the underlying entity query.
    /// </remarks>
    protected virtual Task<TProjection?> InternalGetByIdAsync<TProjection>(
        CommonActionByIdReqDto req,
        CancellationToken cancellationToken = default)
    {
        // The request id is turned into TKey before the filter, so the comparison below sees the
        // entity's own key type.
        var id = MapId(req.Id);

        // Filtering on the entity before projecting keeps the id condition on the entity column;
        // object.Equals is used because TKey has no equality constraint.
        var result = QueryProjectToType<TProjection>(GetQuery()
            .Where(entity => object.Equals(entity.Id, id)));
        // Returns the first match or null when no entity has this id, so a missing record yields
        // null rather than an exception.
        return InternalFirstOrDefaultAsync(result, cancellationToken);
    }

    /// <summary>
    /// Gets all entities using PrimaryConstructor base methods with optional query customization
    /// </summary>
    /// <typeparam name="TListProjection">The list projection type that implements ICustomGrpcResponseListDto</typeparam>
    /// <typeparam name="TProjection">The item projection type</typeparam>
    /// <param name="req">Request object containing optional query parameters (filters, orders)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of queried entities</returns>
    /// <remarks>
    /// Projection with ProjectToType happens INSIDE this method after all query operations complete.
    /// See <see cref="GetQuery"/> for query customization guidance.
    /// </remarks>
    protected virtual async Task<TListProjection> InternalGetAllAsync<TListProjection, TProjection>(
        CommonGetAllReqDto req,
        CancellationToken cancellationToken = default)
        where TListProjection : ICustomGrpcResponseListDto<TProjection>, new()
    {
        // A fresh result is created for each call, so an empty query returns an empty Items list
        // rather than null.
        var result = new TListProjection();

        // Get base query with filtering (no projection yet, no query customization hook)
        var query = GetQuery()
            .ApplyFilters(req.GetMergedFiltersV1NV3ToV3())
            .ApplyOrders(req.Orders, _logger);

        // Project INSIDE the method after all query operations complete
        var items = await InternalToListAsync(QueryProjectToType<TProjection>(query), cancellationToken);
        // Items are appended in the order the query returned them, which is the order set by
        // ApplyOrders.
        result.Items.AddRange(items);

        return result;
    }

    /// <summary>
    /// Gets entities with paging using PrimaryConstructor base methods with optional query customization
    /// </summary>
    /// <typeparam name="TPageProjection">The page projection type that implements ICustomGrpcResponsePageDto</typeparam>
    /// <typeparam name="TProjection">The item projection type</typeparam>
    /// <param name="req">Request object containing paging parameters and optional query parameters</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Paginated list of queried entities</returns>
    /// <remarks>
    /// Projection with ProjectToType happens INSIDE this method after all query operations complete.
    /// See <see cref="GetQuery"/> for query customization guidance.
    /// </remarks>
    protected virtual async Task<TPageProjection> InternalGetPageAsync<TPageProjection, TProjection>(
        CommonGetPageReqDto req,
        CancellationToken cancellationToken = default)
        where TPageProjection : ICustomGrpcResponsePageDto<TProjection>, new()
    {
        // TotalCount is filled before the page is read, so it counts every filtered row, not only
        // those on the returned page.
        var result = new TPageProjection();

        // Get base query with filtering and ordering (no projection yet, no query customization hook)
        var query = GetQuery()
            .ApplyFilters(req.GetMergedFiltersV1NV3ToV3())
            .ApplyOrders(req.Orders, _logger)
            ;

        // Project INSIDE the method after all query operations complete
        result.TotalCount = await InternalCountAsync(QueryProjectToType<TProjection>(query), cancellationToken);

        // Page sizes from 1 to 499 are kept; zero, negative or 500 and above fall back to 10.
        // Example: PageSize 500 gives 10, PageSize 499 stays 499.
        int pageSize = req.PageSize is > 0 and < 500 ? req.PageSize : 10;
        // Page indexes are 1-based; zero or negative become 1, so the skip below is never
        // negative. Example: PageIndex 3 with size 20 skips 40 rows.
        int pageIndex = req.PageIndex <= 0 ? 1 : req.PageIndex;

        // Apply paging to base query BEFORE projection
        var pagedQuery = query.Skip((pageIndex - 1) * pageSize).Take(pageSize);

        // The count and the page run as two separate queries over the same filtered query, so rows
        // changing between them can make TotalCount differ from what the pages hold.
        var items = await InternalToListAsync(QueryProjectToType<TProjection>(pagedQuery), cancellationToken);
        // A page past the last row still returns a result with an empty Items list and the full
        // TotalCount.
        result.Items.AddRange(items);

        return result;
    }

    /// <summary>
    /// The typed read-by-id projects straight to the service's response data type.
    /// </summary>
    protected override Task<TEntityResData?> InternalGetByIdAsync(
        CommonActionByIdReqDto req,
        CancellationToken cancellationToken = default)
        => InternalGetByIdAsync<TEntityResData>(req, cancellationToken);

    /// <summary>
    /// The typed full list fills the service's list DTO with response data items.
    /// </summary>
    protected override Task<TListEntityResData> InternalGetAllAsync(
        CommonGetAllReqDto req,
        CancellationToken cancellationToken = default)
        => InternalGetAllAsync<TListEntityResData, TEntityResData>(req, cancellationToken);

    /// <summary>
    /// The typed page fills the service's page DTO with response data items.
    /// </summary>
    protected override Task<TPageEntityResData> InternalGetPageAsync(
        CommonGetPageReqDto req,
        CancellationToken cancellationToken = default)
        => InternalGetPageAsync<TPageEntityResData, TEntityResData>(req, cancellationToken);

    /// <summary>
    /// Lookup reads reuse the generic paths with CommonLookupResDto, which sends them through
    /// QueryProjectToLookup.
    /// </summary>
    protected override Task<CommonLookupResDto?> InternalLookupGetByIdAsync(
        CommonActionByIdReqDto req,
        CancellationToken cancellationToken = default)
        => InternalGetByIdAsync<CommonLookupResDto>(req, cancellationToken);

    /// <summary>
    /// Lookup lists follow the same filter and order rules as the full read, only with the lookup
    /// shape.
    /// </summary>
    protected override Task<CommonLookupListResDto> InternalLookupGetAllAsync(
        CommonGetAllReqDto req,
        CancellationToken cancellationToken = default)
        => InternalGetAllAsync<CommonLookupListResDto, CommonLookupResDto>(req, cancellationToken);

    /// <summary>
    /// Lookup pages share the page-size and index limits of the full paged read.
    /// </summary>
    protected override Task<CommonLookupPageResDto> InternalLookupGetPageAsync(
        CommonGetPageReqDto req,
        CancellationToken cancellationToken = default)
        => InternalGetPageAsync<CommonLookupPageResDto, CommonLookupResDto>(req, cancellationToken);

    /// <summary>
    /// Filters and orders are the same as InternalGetAllAsync, but items are yielded as they arrive
    /// instead of being collected into a list.
    /// </summary>
    public IAsyncEnumerable<TProjection> StreamItemsAllAsync<TProjection>(CommonGetAllReqDto req,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        IQueryable<TProjection> query = QueryProjectToType<TProjection>(GetQuery()
            .ApplyFilters(req.GetMergedFiltersV1NV3ToV3())
            .ApplyOrders(req.Orders, _logger));

        // Enumeration is deferred, so the query runs when the caller iterates, not when this
        // method returns.
        return InternalAsAsyncEnumerable(query, cancellationToken);
    }

    // Common Pageable
    public virtual IAsyncEnumerable<TProjection> StreamItemsPageAsync<TProjection>(CommonGetPageReqDto req,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Same page-size rule as the paged list: only 1 to 499 is kept, anything else becomes 10,
        // so a stream can never return more than 499 items.
        int pageSize = req.PageSize is > 0 and < 500 ? req.PageSize : 10;
        // A non-positive index maps to the first page, so (pageIndex - 1) * pageSize never goes
        // below zero.
        int pageIndex = req.PageIndex <= 0 ? 1 : req.PageIndex;

        // Skip and Take are applied to the entity query before projection, so paging follows the
        // requested order on the entity columns rather than on the projected shape.
        IQueryable<TProjection> query = QueryProjectToType<TProjection>(GetQuery()
            .ApplyFilters(req.GetMergedFiltersV1NV3ToV3())
            .ApplyOrders(req.Orders, _logger)
            .Skip((pageIndex - 1) * pageSize)
            .Take(pageSize));

        return InternalAsAsyncEnumerable(query, cancellationToken);
    }

    // Common Shortcuts for Lookup
    public override IAsyncEnumerable<CommonLookupResDto> StreamLookupsPageAsync(CommonGetPageReqDto req, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        => StreamItemsPageAsync<CommonLookupResDto>(req, cancellationToken);

    /// <summary>
    /// The lookup stream takes the same explicit lookup projection as the other lookup reads.
    /// </summary>
    public override IAsyncEnumerable<CommonLookupResDto> StreamLookupsAsync(CommonGetAllReqDto req, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        => StreamItemsAllAsync<CommonLookupResDto>(req, cancellationToken);
}
