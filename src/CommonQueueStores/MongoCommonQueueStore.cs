using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.CommonQueueStores.Models;
using BuildingBlocks.CommonQueueStores.Payload;
using BuildingBlocks.Core;
using BuildingBlocks.EFCore.EFQuery;
using BuildingBlocks.NoSql;
using BuildingBlocks.NoSql.Services;
using BuildingBlocks.Web;
using Google.Protobuf.Collections;
using Humanizer;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MongoDB.Bson;
using MongoDB.Driver;
using System.Linq.Expressions;

namespace BuildingBlocks.CommonQueueStores;

/// <summary>
/// MongoDB-backed implementation of <see cref="ICommonQueueStore"/> using <see cref="EllaTixNoSqlService{TEntity}"/>
/// for collection access and <see cref="CommonQueuePayloadTypeRegistry"/> for payload serialization.
/// </summary>
/// <remarks>
/// Inherits the generic <see cref="EllaTixNoSqlService{TEntity}"/> infrastructure (connection handling, tenant
/// isolation, <c>statistics</c> diagnostics and health probing) and adds the uniqueness / claiming contract required
/// to atomically hand work off to multiple worker processes:
/// <list type="bullet">
///   <item><description><b>Versioning:</b> <c>$inc: { version: 1 }</c> on every claim/complete/fail so writes are uniquely identified.</description></item>
///   <item><description><b>Atomic claim:</b> <c>FindOneAndUpdate</c> filtered by state=Pending (with .Sort Ascending), or <c>ClaimBatchAsync</c>
///     selecting candidates and claiming them with a single <c>updateMany</c>.</description></item>
///   <item><description><b>Group ownership:</b> every document carries <c>LockId</c> + <c>LockedByWorker</c> + <c>ProcessingStartedAt</c>.</description></item>
///   <item><description><b>Stale-lock recovery:</b> <c>RecoverExpiredLocksAsync</c> rescues crashed-worker orphans.</description></item>
///   <item><description><b>Type-tagged payloads:</b> every item carries <c>PayloadTypeName</c> so heterogeneous workers share one queue.</description></item>
///   <item><description><b>Indexes:</b> declares the hot-path and lookup indexes via <see cref="EnsureIndexesAsync"/>.</description></item>
///   <item><description><b>Cancellation:</b> respects <see cref="CommonQueueItemState.Canceled"/> state alongside Completed/Failed.</description></item>
///   <item><description><b>Retry:</b> <see cref="CommonQueueItem.RetryCount"/> and <see cref="RetryAsync"/> for manual retry.</description></item>
/// </list>
/// </remarks>
public class MongoCommonQueueStore : EllaTixNoSqlService<CommonQueueItem>, ICommonQueueStore, IHasNoSqlEnsureIndexes
{
    /// <summary>
    /// Lazy resolved once per store to avoid eager DI graph resolution when tenant info is not available yet.
    /// </summary>
    private readonly Lazy<ICurrentTenantAndUserProvider> _currentTenantAndUserProvider;
    private readonly ILogger<MongoCommonQueueStore> _logger;
    private readonly CommonQueuePayloadTypeRegistry _typeRegistry;
    private readonly IAppLock _appLock;
    /// <summary>
    /// Static, so one slot is shared by every store instance in the process and ClaimNextAsync
    /// calls run one at a time per process. Workers in other processes are not covered by it and
    /// rely only on the atomic FindOneAndUpdate.
    /// </summary>
    private static readonly SemaphoreSlim ClaimSemaphoreSlim = new SemaphoreSlim(initialCount: 1, maxCount: 100);

    /// <summary>
    /// Cancels all non-terminal items (Pending or Processing) that belong to the specified
    /// <paramref name="rootQueueId"/>. Cancellation cascades naturally because every descendant
    /// item carries the same <see cref="CommonQueueItem.RootQueueId"/> regardless of its depth
    /// in the item tree.
    /// </summary>
    public async Task<long> CancelByRootQueueIdAsync(string[] rootQueueId, CancellationToken cancellationToken = default)
    {
        // Both a null array and an empty array throw ArgumentNullException.
        if (rootQueueId == null || rootQueueId.Length == 0)
            throw new ArgumentNullException(nameof(rootQueueId));

        var now = DateTime.UtcNow;

        // 1. Update DB
        var filter = Builders<CommonQueueItem>.Filter.And(
            Builders<CommonQueueItem>.Filter.In(x => x.RootQueueId, rootQueueId),
            Builders<CommonQueueItem>.Filter.In(x => x.State,
            [
                CommonQueueItemState.Pending,
                CommonQueueItemState.Processing
            ]));

        // Cancel clears the lock fields but keeps ProcessingStartedAt, and it stamps CanceledAt
        // with the same instant for every matched item.
        var update = Builders<CommonQueueItem>.Update
            .Set(x => x.State, CommonQueueItemState.Canceled)
            .Set(x => x.CanceledAt, now)
            .Set(x => x.LockId, null)
            .Set(x => x.LockedByWorker, null)
            .Inc(x => x.Version, 1);

        // The database is updated before workers are signalled. A worker that aborts on the signal
        // and re-reads the item then already sees Canceled.
        var result = await _collection.UpdateManyAsync(filter, update, cancellationToken: cancellationToken);


        // 2. Producer side: signal workers that may currently be processing affected items
        // so they abort gracefully instead of discovering the cancellation on their next DB read.
        // Each id in rootQueueId gets its own cancellation token.
        var tasks = rootQueueId.Select(id =>
            new DistributedProcessCancellationToken($"common-queue:{_currentTenantAndUserProvider.Value.GetCurrentTenantId()}:root-queue:{id}").CancelDistributedProcessAsync(_sp));
        // The signals run concurrently. If any of them throws, the exception surfaces after the
        // database update has already committed, and no count is returned.
        await Task.WhenAll(tasks);

        // 3. Return the modified count.
        _logger.LogInformation("Canceled {ModifiedCount} items for RootQueueId={RootQueueId} (matched {MatchedCount})",
            result.ModifiedCount, rootQueueId, result.MatchedCount);
        return result.ModifiedCount;
    }

    /// <summary>
    /// Cancels all non-terminal items (Pending or Processing) that belong to one or more source queues (<paramref name="queueId"/>).
    /// Cancellation cascades to nested child items because they share the same queue/group context.
    /// </summary>
    public async Task<long> CancelByQueueIdAsync(string[] queueId, CancellationToken cancellationToken = default)
    {
        // Both a null array and an empty array throw ArgumentNullException.
        if (queueId == null || queueId.Length == 0)
            throw new ArgumentNullException(nameof(queueId));

        var now = DateTime.UtcNow;

        // 1. Update DB
        var filter = Builders<CommonQueueItem>.Filter.And(
            Builders<CommonQueueItem>.Filter.In(x => x.QueueId, queueId),
            Builders<CommonQueueItem>.Filter.In(x => x.State,
            [
                CommonQueueItemState.Pending,
                CommonQueueItemState.Processing
            ]));

        var update = Builders<CommonQueueItem>.Update
            .Set(x => x.State, CommonQueueItemState.Canceled)
            .Set(x => x.CanceledAt, now)
            .Set(x => x.LockId, null)
            .Set(x => x.LockedByWorker, null)
            .Inc(x => x.Version, 1);

        var result = await _collection.UpdateManyAsync(filter, update, cancellationToken: cancellationToken);


        // 2. Producer side: signal workers that may currently be processing affected items
        // so they abort gracefully instead of discovering the cancellation on their next DB read.
        // Each id in queueId gets its own cancellation token.
        var tasks = queueId.Select(id =>
            new DistributedProcessCancellationToken($"common-queue:{_currentTenantAndUserProvider.Value.GetCurrentTenantId()}:queue:{id}").CancelDistributedProcessAsync(_sp));
        await Task.WhenAll(tasks);

        // 3. Return the modified count.
        _logger.LogInformation("Canceled {ModifiedCount} items for QueueId={QueueId} (matched {MatchedCount})",
            result.ModifiedCount, queueId, result.MatchedCount);
        return result.ModifiedCount;
    }

    /// <summary>
    /// Cancels non-terminal items for one or more direct parents within a specific source queue.
    /// </summary>
    public async Task<long> CancelByParentQueueIdAsync(string rootQueueId, string[] parentQueueId,
        CancellationToken cancellationToken = default)
    {
        // Only parentQueueId is validated. rootQueueId goes into an equality filter as given.
        if (parentQueueId == null || parentQueueId.Length == 0)
            throw new ArgumentNullException(nameof(parentQueueId));

        var now = DateTime.UtcNow;

        // 1. Update DB
        var filter = Builders<CommonQueueItem>.Filter.And(
            Builders<CommonQueueItem>.Filter.Eq(x => x.RootQueueId, rootQueueId),
            Builders<CommonQueueItem>.Filter.In(x => x.ParentQueueId, parentQueueId),
            Builders<CommonQueueItem>.Filter.In(x => x.State,
            [
                CommonQueueItemState.Pending,
                CommonQueueItemState.Processing
            ]));

        var update = Builders<CommonQueueItem>.Update
            .Set(x => x.State, CommonQueueItemState.Canceled)
            .Set(x => x.CanceledAt, now)
            .Set(x => x.LockId, null)
            .Set(x => x.LockedByWorker, null)
            .Inc(x => x.Version, 1);

        var result = await _collection.UpdateManyAsync(filter, update, cancellationToken: cancellationToken);


        // 2. Producer side: signal workers that may currently be processing affected items
        // so they abort gracefully instead of discovering the cancellation on their next DB read.
        // Each id in parentQueueId gets its own cancellation token.
        var tasks = parentQueueId.Select(id =>
            new DistributedProcessCancellationToken($"common-queue:{_currentTenantAndUserProvider.Value.GetCurrentTenantId()}:parent-queue:{rootQueueId}:{id}").CancelDistributedProcessAsync(_sp));
        await Task.WhenAll(tasks);

        // 3. Return the modified count.
        _logger.LogInformation("Canceled {ModifiedCount} items for ParentQueueId={QueueId} (matched {MatchedCount})",
            result.ModifiedCount, parentQueueId, result.MatchedCount);
        return result.ModifiedCount;
    }

    /// <summary>
    /// Cancels all non-terminal items (Pending or Processing) that match the provided filter criteria.
    /// </summary>
    public async Task<long> CancelBulkAsync(CommonGetAllReqDto req, CancellationToken cancellationToken = default)
    {
        var now = DateTime.UtcNow;

        // 1. Update DB
        var filter = Builders<CommonQueueItem>.Filter.And(
            GetFilterDefinition(req.FiltersV3, req.Filters),
            Builders<CommonQueueItem>.Filter.In(x => x.State,
            [
                CommonQueueItemState.Pending,
                CommonQueueItemState.Processing
            ]));

        var update = Builders<CommonQueueItem>.Update
            .Set(x => x.State, CommonQueueItemState.Canceled)
            .Set(x => x.CanceledAt, now)
            .Set(x => x.LockId, null)
            .Set(x => x.LockedByWorker, null)
            .Inc(x => x.Version, 1);

        // Unlike the id-based cancels, this method sends no distributed signal. Workers already
        // processing a matched item only see the cancellation on their next database read.
        var result = await _collection.UpdateManyAsync(filter, update, cancellationToken: cancellationToken);

        _logger.LogInformation("Canceled {ModifiedCount} items (matched {MatchedCount})",
            result.ModifiedCount, result.MatchedCount);
        return result.ModifiedCount;
    }

    /// <summary>
    /// Atomically claims the next available <see cref="CommonQueueItemState.Pending"/> item
    /// for a queue. Uses the uniqueness contract: sets <c>LockId</c>, <c>LockedByWorker</c>,
    /// <c>ProcessingStartedAt</c>, and increments <c>Version</c> in one operation.
    /// </summary>
    public async Task<CommonQueueItem?> ClaimNextAsync(string queueId, string workerId,
        TimeSpan lockDuration, CancellationToken cancellationToken = default)
    {
        // The wait happens before argument checks, so an invalid call still takes the slot and
        // gives it back in finally. A token canceled during the wait throws before the try, so no
        // Release is made for a slot that was never taken.
        await ClaimSemaphoreSlim.WaitAsync(cancellationToken);
        try
        {
            ArgumentException.ThrowIfNullOrEmpty(queueId);
            ArgumentException.ThrowIfNullOrEmpty(workerId);
            // The minimum lock duration is one second. A shorter value throws before any database
            // access, and the semaphore is still released.
            ArgumentOutOfRangeException.ThrowIfLessThan(lockDuration, TimeSpan.FromSeconds(1));

            var lockId = Guid.NewGuid().ToString("N");
            var now = DateTime.UtcNow;

            var filter = Builders<CommonQueueItem>.Filter.And(
                Builders<CommonQueueItem>.Filter.Eq(x => x.QueueId, queueId),
                Builders<CommonQueueItem>.Filter.Eq(x => x.State, CommonQueueItemState.Pending));

            var update = Builders<CommonQueueItem>.Update
                .Set(x => x.State, CommonQueueItemState.Processing)
                .Set(x => x.LockId, lockId)
                .Set(x => x.LockedByWorker, workerId)
                .Set(x => x.ProcessingStartedAt, now)
                .Inc(x => x.Version, 1);

            // ReturnDocument.After returns the item with the new LockId, LockedByWorker and
            // Version, which the caller later passes back to complete or fail it.
            var options = new FindOneAndUpdateOptions<CommonQueueItem>
            {
                ReturnDocument = ReturnDocument.After,
                Sort = Builders<CommonQueueItem>.Sort.Ascending(x => x.EnqueuedAt)
            };


            // The filter and the update run as one atomic server operation, so two workers can
            // never both move the same Pending item to Processing. Sorting by EnqueuedAt claims
            // the oldest item first. A null result means the queue has no Pending item, not an
            // error.
            var claimed = await _collection.FindOneAndUpdateAsync(filter, update, options, cancellationToken);

            if (claimed is not null)
            {
                _logger.LogInformation(
                    "Worker {WorkerId} claimed item {ItemId} from QueueId={QueueId} with LockId={LockId}",
                    workerId, claimed.Id, queueId, lockId);
            }

            return claimed;
        }
        finally
        {
            ClaimSemaphoreSlim.Release();
        }
    }

    /// <summary>
    /// Atomically claims multiple <see cref="CommonQueueItemState.Pending"/> items for a queue.
    /// Phase 1 selects candidate ids within the batch window; Phase 2 claims them in a single
    /// <c>updateMany</c> so the full batch is locked together with a shared <c>LockId</c>.
    /// </summary>
    /// <remarks>
    /// If Phase 2 claims fewer items than Phase 1 found (due to concurrent contention),
    /// the returned list reflects only what was actually claimed.
    /// </remarks>
    public async Task<IReadOnlyList<CommonQueueItem>> ClaimBatchAsync(string queueId, string workerId,
        int batchSize, TimeSpan lockDuration, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(queueId);
        ArgumentException.ThrowIfNullOrEmpty(workerId);
        ArgumentOutOfRangeException.ThrowIfLessThan(batchSize, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(lockDuration, TimeSpan.FromSeconds(1));

        // Phase 1: Select candidate ids
        var findFilter = Builders<CommonQueueItem>.Filter.And(
            Builders<CommonQueueItem>.Filter.Eq(x => x.QueueId, queueId),
            Builders<CommonQueueItem>.Filter.Eq(x => x.State, CommonQueueItemState.Pending));

        // Phase 1 is a plain read with no lock. Other workers may claim some of these ids before
        // Phase 2 runs.
        var candidateIds = await _collection
            .Find(findFilter)
            .Sort(Builders<CommonQueueItem>.Sort.Ascending(x => x.EnqueuedAt))
            .Limit(batchSize)
            .Project(x => x.Id)
            .ToListAsync(cancellationToken);

        // An empty queue returns an empty array and makes no write.
        if (candidateIds.Count == 0)
            return Array.Empty<CommonQueueItem>();

        // Phase 2: Atomically claim the selected candidates
        var lockId = Guid.NewGuid().ToString("N");
        var now = DateTime.UtcNow;

        var updateFilter = Builders<CommonQueueItem>.Filter.And(
            Builders<CommonQueueItem>.Filter.In(x => x.Id, candidateIds),
            // Re-check state in case another worker just grabbed a few
            Builders<CommonQueueItem>.Filter.Eq(x => x.State, CommonQueueItemState.Pending));

        var update = Builders<CommonQueueItem>.Update
            .Set(x => x.State, CommonQueueItemState.Processing)
            .Set(x => x.LockId, lockId)
            .Set(x => x.LockedByWorker, workerId)
            .Set(x => x.ProcessingStartedAt, now)
            .Inc(x => x.Version, 1);

        // UpdateMany is atomic per document, not for the batch as a whole. For example, 10
        // candidates with 3 taken elsewhere in between leaves ModifiedCount at 7, and only those 7
        // get this LockId.
        var updateResult = await _collection.UpdateManyAsync(updateFilter, update, cancellationToken: cancellationToken);

        // If every candidate was taken in between, an empty array is returned rather than running
        // the Phase 3 fetch.
        if (updateResult.ModifiedCount == 0)
            return Array.Empty<CommonQueueItem>();

        // Phase 3: Fetch the claimed items by lockId
        var claimed = await _collection
            .Find(Builders<CommonQueueItem>.Filter.Eq(x => x.LockId, lockId))
            .ToListAsync(cancellationToken);

        _logger.LogInformation(
            "Worker {WorkerId} claimed batch of {Count} item(s) from QueueId={QueueId} with LockId={LockId}",
            workerId, claimed.Count, queueId, lockId);

        return claimed;
    }

    /// <summary>
    /// Constructor for MongoCommonQueueStore.
    /// </summary>
    /// <param name="sp">Service Provider.</param>
    /// <param name="options"><see cref="ObroLixNoSqlSettings"/> from appsettings.</param>
    /// <param name="currentTenant"><see cref="ICurrentTenantAndUserProvider"/> to get current tenant id.</param>
    /// <param name="logger">Generic ILogger implementation.</param>
    /// <param name="typeRegistry">Common Queue Payload Type Registry.</param>
    /// <param name="env">.NET <see cref="IWebHostEnvironment"/>.</param>
    /// <param name="appOptions"><see cref="AppOptions"/> from appsettings.</param>
    /// <exception cref="ArgumentNullException">If 'logger' is null an exception will be thrown.</exception>
    /// <exception cref="ArgumentNullException">If 'typeRegistry' is null an exception will be thrown.</exception>
    public MongoCommonQueueStore(IServiceProvider sp,
        IOptions<ObroLixNoSqlSettings> options,
        ICurrentTenantAndUserProvider currentTenant,
        ILogger<MongoCommonQueueStore> logger,
        CommonQueuePayloadTypeRegistry typeRegistry,
        IWebHostEnvironment env,
        AppOptions appOptions
    ) : base(sp, options, currentTenant, appendTenantIdToTheCollectionName: false)
    {
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(typeRegistry);
        _appLock = sp.GetRequiredAppLockService();
        _logger = logger;
        _typeRegistry = typeRegistry;
        // The collection is scoped per app name, environment and tenant, with tenant-id hyphens
        // turned into underscores. The tenant is read once here, so an instance stays bound to the
        // tenant that was current when it was built.
        _colName = $"common_queue_{appOptions.Name.Underscore()}_{env.EnvironmentName.Underscore()}_{currentTenant.GetCurrentTenantId().Replace('-', '_')}"; // e.g Queue > common_queue_AppName_Development_501dc5b4_d528_48be_bfe9_b97a1ac9ce05

        // docker image have no dedicated env for running container, the 'Staging' as Dev
        if (env.IsDevelopment())
        {
            // Development replaces the environment segment, so development runs share the
            // collection named for the docker staging environment instead of one named
            // "Development".
            _colName = $"common_queue_{appOptions.Name.Underscore()}_{"staging-docker".Underscore()}_{currentTenant.GetCurrentTenantId().Replace('-', '_')}";
        }

        // The provider is resolved from the service provider on first use in an enqueue path, not
        // at construction.
        _currentTenantAndUserProvider = new Lazy<ICurrentTenantAndUserProvider>(() =>
            sp.GetRequiredService<ICurrentTenantAndUserProvider>());
    }

    /// <summary>
    /// Creates the collection indexes used by the claim hot path and parent/root lookups.
    /// Idempotent: MongoDB no-ops when the index already exists with the same key set.
    /// </summary>
    /// <remarks>
    /// Indexes created:
    /// <list type="bullet">
    ///   <item><description><c>{ queueId: 1, state: 1, enqueuedAt: 1 }</c> – primary claim index (FIFO).</description></item>
    ///   <item><description><c>{ parentQueueId: 1, state: 1 }</c> – "fan-in" lookup when children complete.</description></item>
    ///   <item><description><c>{ rootQueueId: 1 }</c> – root-grouping aggregates.</description></item>
    ///   <item><description><c>{ lockedByWorker: 1, state: 1 }</c> – per-worker active-item monitoring.</description></item>
    ///   <item><description><c>{ state: 1, processingStartedAt: 1 }</c> – stale-lock scans.</description></item>
    ///   <item><description><c>{ payloadTypeName: 1, queueId: 1, state: 1 }</c> – type-heterogeneous queue dispatch.</description></item>
    ///   <item><description><c>{ lockId: 1 }</c> – per-lock batch fetch after updateMany.</description></item>
    /// </list>
    /// </remarks>
    public async Task EnsureIndexesAsync(CancellationToken cancellationToken = default)
    {
        await MongoIndexSetup.EnsureIndexesAsync(_collection, _logger, cancellationToken);
    }

    /// <summary>
    /// It helps to filter data from queue to be operable for bulk operations.
    /// 
    /// Applies the same public FilterRuleSet flavours used by gRPC handlers.
    /// This lets bulk operations such as cancel/requeue/stale-lock recovery
    /// share the same group-filter contract as listing handlers.
    /// </summary>
    protected FilterDefinition<CommonQueueItem> GetFilterDefinition(FilterRuleSet filtersV3, MapField<string, CommonPropFilterItemDto> filters)
    {
        // Convert to RuleSet fmt
        var group = new FilterRuleSet
        {
            Condition = "AND"
        };

        // Add the V3 FilterRuleSet containing Grouped filters to the new group, if any
        if (filtersV3 is not null && filtersV3.Rules is not null && filtersV3.Rules.Count > 0)
        {
            group.Rules.Add(new FilterRulesValue
            {
                RuleSet = filtersV3
            });
        }

        // Add the Normal filters to the new group
        var flattenedFilters = new FilterRuleSet
        {
            Condition = "AND"
        };

        // A null filter map is treated as empty.
        foreach (var _filter in filters ?? [])
            flattenedFilters.Rules.Add(new FilterRulesValue
            {
                Rule = new FilterRule
                {
                    Field = _filter.Key,
                    Value = _filter.Value.Value,
                    Operator = _filter.Value.ConOp.ToString().ToLower(),
                }
            });

        // The flattened group is always added, even when it holds no rules.
        group.Rules.Add(new FilterRulesValue { RuleSet = flattenedFilters });


        // Create Expression
        return group.ApplyGroupFilter<CommonQueueItem>() ?? (f => true);
    }

    /// <summary>
    /// Enqueues an <see cref="IAsyncEnumerable{T}"/> of payloads directly into the common queue as
    /// <see cref="CommonQueueItem"/> documents, bypassing the inbox/outbox state machine.
    /// </summary>
    /// <typeparam name="TPayload">Any class, including the queue payload envelope types.</typeparam>
    /// <param name="mapToEnvelope">Optional factory used for non-envelope payloads.</param>
    public async Task<int> EnqueueAsync<TPayload>(
        IAsyncEnumerable<TPayload> records,
        string queueId,
        string rootQueueId,
        string parentQueueId,
        int batchSize = 1000,
        int maxRecordsCount = -1,
        DateTime? expiresAt = null,
        Func<TPayload, long, CommonQueuePayloadEnvelope>? mapToEnvelope = null,
        CancellationToken cancellationToken = default)
        where TPayload : class
    {
        ArgumentException.ThrowIfNullOrEmpty(queueId);
        ArgumentException.ThrowIfNullOrEmpty(rootQueueId);
        ArgumentOutOfRangeException.ThrowIfLessThan(batchSize, 1);

        _logger.LogInformation(
            "Starting enqueue stream for QueueId={QueueId}, RootQueueId={RootQueueId}, BatchSize={BatchSize}",
            queueId, rootQueueId, batchSize);

        var batch = new List<CommonQueueItem>(batchSize);
        int totalEnqueued = 0;
        int batchNumber = 0;
        long recordIndex = 0L;

        await foreach (var payload in records.WithCancellation(cancellationToken))
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The index is incremented before mapping, so the mapper sees 1-based positions: the
            // first record gets 1.
            recordIndex++;
            // An envelope passed as the payload is used as it is. Otherwise the mapper is tried,
            // and if there is no mapper or it returns null, the default Create is used.
            var envelope = payload is CommonQueuePayloadEnvelope ce
                ? ce
                : mapToEnvelope?.Invoke(payload, recordIndex)
                  ?? CommonQueuePayloadEnvelope.Create(payload);

            // These four metadata keys are always overwritten, so any caller-supplied values under
            // the same keys are replaced. An envelope passed in as the payload is changed in
            // place.
            envelope.Metadata["UserId"] = _currentTenantAndUserProvider.Value.GetCurrentUserId() ?? Guid.Empty.ToString();
            envelope.Metadata["UserName"] = _currentTenantAndUserProvider.Value.GetCurrentUserName() ?? "N/A";
            envelope.Metadata["UserEmail"] = _currentTenantAndUserProvider.Value.GetCurrentUserEmailOrGhost();
            envelope.Metadata["CorrelationId"] = _sp.GetCorrelationId();

            var item = new CommonQueueItem
            {
                QueueId = queueId,
                RootQueueId = rootQueueId,
                ParentQueueId = parentQueueId,
                Payload = envelope.Data,
                PayloadTypeName = envelope.TypeName,
                PayloadMetadata = envelope.Metadata,
                State = CommonQueueItemState.Pending,
                EnqueuedAt = DateTime.UtcNow,
                ExpiresAt = expiresAt
            };
            batch.Add(item);

            // Items are flushed once batchSize is reached. For example, 2500 records with
            // batchSize 1000 are written as 1000, 1000 and then 500 after the loop, with
            // Batches=3.
            if (batch.Count >= batchSize)
            {
                // If a flush throws, the earlier batches stay inserted and the exception
                // propagates, so no total is returned for the rows already written.
                await FlushBatchAsync(batch, ++batchNumber, cancellationToken);
                totalEnqueued += batch.Count;
                batch.Clear();
            }

            // A zero or negative maxRecordsCount means no limit. Otherwise the loop stops right
            // after the record that reaches the limit: a limit of 5 enqueues exactly 5, and any
            // unflushed part is written after the loop.
            if (maxRecordsCount > 0 && maxRecordsCount == recordIndex)
                break;
        }

        // This writes the remainder that stayed below batchSize. An empty stream writes nothing
        // and returns 0.
        if (batch.Count > 0)
        {
            await FlushBatchAsync(batch, ++batchNumber, cancellationToken);
            totalEnqueued += batch.Count;
        }

        _logger.LogInformation(
            "Enqueue stream completed for QueueId={QueueId}. TotalEnqueued={TotalEnqueued}, Batches={Batches}",
            queueId, totalEnqueued, batchNumber);

        return totalEnqueued;
    }

    /// <summary>
    /// Atomically enqueues a single payload into the common queue with uniqueness guarantee.
    /// Internally calls <see cref="EnqueueItemWithActionAsync{TPayload}"/> with no additional action.
    /// </summary>
    /// <typeparam name="TPayload">Class type.</typeparam>
    /// <param name="payload"><typeparamref name="TPayload"/>.</param>
    /// <param name="queueId">Queue Id.</param>
    /// <param name="rootQueueId">Root Queue Id.</param>
    /// <param name="parentQueueId">Parent Queue Id.</param>
    /// <param name="expiresAt">Expires At.</param>
    /// <exception cref="ArgumentNullException"></exception>
    /// <exception cref="ArgumentException"></exception>
    public Task EnqueueItemAsync<TPayload>(TPayload payload, string queueId, string rootQueueId,
        string? parentQueueId = null, DateTime? expiresAt = null,
        CancellationToken cancellationToken = default)
        where TPayload : class
    {
        return EnqueueItemWithActionAsync(payload, _ => { }, queueId, rootQueueId,
            parentQueueId, expiresAt, cancellationToken);
    }

    /// <summary>
    /// Atomically enqueues a single payload with a pre-persist action.
    /// Inserts the document with <c>InsertOne</c>; the action can adjust the item before it is persisted.
    /// </summary>
    public async Task EnqueueItemWithActionAsync<TPayload>(TPayload payload, Action<CommonQueueItem> action, string queueId, string rootQueueId,
        string? parentQueueId = null, DateTime? expiresAt = null,
        CancellationToken cancellationToken = default)
        where TPayload : class
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentException.ThrowIfNullOrEmpty(queueId);
        ArgumentException.ThrowIfNullOrEmpty(rootQueueId);

        var envelope = payload is CommonQueuePayloadEnvelope ce
            ? ce
            : CommonQueuePayloadEnvelope.Create(payload);

        envelope.Metadata["UserId"] = _currentTenantAndUserProvider.Value.GetCurrentUserId() ?? Guid.Empty.ToString();
        envelope.Metadata["UserName"] = _currentTenantAndUserProvider.Value.GetCurrentUserName() ?? "N/A";
        envelope.Metadata["UserEmail"] = _currentTenantAndUserProvider.Value.GetCurrentUserEmailOrGhost();
        envelope.Metadata["CorrelationId"] = _sp.GetCorrelationId();

        var item = new CommonQueueItem
        {
            QueueId = queueId,
            RootQueueId = rootQueueId,
            ParentQueueId = parentQueueId,
            Payload = envelope.Data,
            PayloadTypeName = envelope.TypeName,
            PayloadMetadata = envelope.Metadata,
            State = CommonQueueItemState.Pending,
            EnqueuedAt = DateTime.UtcNow,
            ExpiresAt = expiresAt
        };

        // For item state
        action.Invoke(item);

        // Insert the document directly for maximum transactional safety
        // (unique index enforcement will reject duplicates if configured)
        await _collection.InsertOneAsync(item, cancellationToken: cancellationToken);

        _logger.LogDebug(
            "Enqueued single item Id={ItemId} to QueueId={QueueId}, RootQueueId={RootQueueId}",
            item.Id, queueId, rootQueueId);
    }

    /// <summary>
    /// Enqueues multiple payloads in bulk for maximum performance.
    /// Uses <see cref="IMongoCollection{T}.InsertManyAsync"/> internally.
    /// </summary>
    public async Task EnqueueItemsAsync<TPayload>(IEnumerable<TPayload> payloads, string queueId, string rootQueueId,
        string? parentQueueId = null, DateTime? expiresAt = null, CancellationToken cancellationToken = default)
        where TPayload : class
    {
        ArgumentNullException.ThrowIfNull(payloads);
        ArgumentException.ThrowIfNullOrEmpty(queueId);
        ArgumentException.ThrowIfNullOrEmpty(rootQueueId);

        // ToList materializes every item before the empty check, so metadata stamping and the
        // provider calls happen once per payload.
        var items = payloads.Select(payload =>
        {
            var envelope = payload is CommonQueuePayloadEnvelope ce
                ? ce
                : CommonQueuePayloadEnvelope.Create(payload);

            envelope.Metadata["UserId"] = _currentTenantAndUserProvider.Value.GetCurrentUserId() ?? Guid.Empty.ToString();
            envelope.Metadata["UserName"] = _currentTenantAndUserProvider.Value.GetCurrentUserName() ?? "N/A";
            envelope.Metadata["UserEmail"] = _currentTenantAndUserProvider.Value.GetCurrentUserEmailOrGhost();
            envelope.Metadata["CorrelationId"] = _sp.GetCorrelationId();

            return new CommonQueueItem
            {
                QueueId = queueId,
                RootQueueId = rootQueueId,
                ParentQueueId = parentQueueId,
                Payload = envelope.Data,
                PayloadTypeName = envelope.TypeName,
                PayloadMetadata = envelope.Metadata,
                State = CommonQueueItemState.Pending,
                EnqueuedAt = DateTime.UtcNow,
                ExpiresAt = expiresAt
            };
        }).ToList();

        // An empty input returns early because the MongoDB driver rejects InsertMany with no
        // documents.
        if (items.Count == 0)
        {
            _logger.LogWarning(
                "EnqueueItemsAsync called with empty payload collection for QueueId={QueueId}",
                queueId);
            return;
        }

        await _collection.InsertManyAsync(items, cancellationToken: cancellationToken);

        _logger.LogInformation(
            "Bulk enqueued {Count} items to QueueId={QueueId}, RootQueueId={RootQueueId}",
            items.Count, queueId, rootQueueId);
    }

    private async Task FlushBatchAsync(List<CommonQueueItem> batch, int batchNumber, CancellationToken cancellationToken)
    {
        try
        {
            // A failed bulk insert is logged with its error counts and then rethrown unchanged.
            await _collection.InsertManyAsync(batch, cancellationToken: cancellationToken);
            _logger.LogDebug("Flushed batch {BatchNumber} with {Count} items", batchNumber, batch.Count);
        }
        catch (MongoBulkWriteException ex)
        {
            _logger.LogError(ex,
                "Bulk write failed for batch {BatchNumber}. WriteErrors={WriteErrors}, WriteConcernErrors={WriteConcernErrors}",
                batchNumber, ex.WriteErrors.Count, ex.WriteConcernError?.Message);
            throw;
        }
    }

    /// <summary>
    /// Retrieves aggregated counts of items by state for the specified queue.
    /// </summary>
    /// <param name="queueId">The queue identifier to query.</param>
    /// <param name="cancellationToken">Token to cancel the asynchronous operation.</param>
    /// <returns>A <see cref="CommonQueueStatistics"/> instance with counts per state.</returns>
    public async Task<CommonQueueStatistics> GetStatisticsAsync(string queueId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(queueId);

        var filter = Builders<CommonQueueItem>.Filter.Eq(x => x.QueueId, queueId);

        // Every matching document falls into exactly one group, keyed by its state value.
        var pipeline = _collection.Aggregate()
            .Match(filter)
            .Group(new BsonDocument
            {
                { "_id", "$State" },
                { "count", new BsonDocument("$sum", 1L) }
            });

        var results = await pipeline.ToListAsync(cancellationToken);

        long pending = 0, processing = 0, completed = 0, failed = 0, canceled = 0, skipped = 0;

        foreach (var doc in results)
        {
            // A null group key is counted as state 0. The other two statistics overloads read the
            // key with AsInt32 directly, which throws on null.
            var state = (CommonQueueItemState)(doc["_id"].IsBsonNull ? 0 : doc["_id"].AsInt32);
            // Summing the Int64 literal 1L makes the count an Int64, so AsInt64 reads it without
            // conversion.
            var count = doc["count"].AsInt64;

            switch (state)
            {
                case CommonQueueItemState.Pending:
                    pending = count;
                    break;
                case CommonQueueItemState.Processing:
                    processing = count;
                    break;
                case CommonQueueItemState.Completed:
                    completed = count;
                    break;
                case CommonQueueItemState.Failed:
                    failed = count;
                    break;
                case CommonQueueItemState.Canceled:
                    canceled = count;
                    break;
                case CommonQueueItemState.Skipped:
                    skipped = count;
                    break;
            }
        }

        // The total sums only the six known states. A group with any other state value is left out
        // of every count.
        var total = pending + processing + completed + failed + canceled + skipped;

        return new CommonQueueStatistics(pending, processing, completed, failed, canceled, skipped, total);
    }

    /// <summary>
    /// Retrieves aggregated counts of items by state for all items in a root queue hierarchy.
    /// </summary>
    /// <param name="rootQueueId">The root queue identifier to query.</param>
    /// <param name="cancellationToken">Token to cancel the asynchronous operation.</param>
    /// <returns>A <see cref="CommonQueueStatistics"/> instance with counts per state.</returns>
    public async Task<CommonQueueStatistics> GetStatisticsByRootQueueIdAsync(string rootQueueId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(rootQueueId);

        var filter = Builders<CommonQueueItem>.Filter.Eq(x => x.RootQueueId, rootQueueId);

        var pipeline = _collection.Aggregate()
            .Match(filter)
            .Group(new BsonDocument
            {
                { "_id", "$State" },
                { "count", new BsonDocument("$sum", 1L) }
            });

        var results = await pipeline.ToListAsync(cancellationToken);

        long pending = 0, processing = 0, completed = 0, failed = 0, canceled = 0, skipped = 0;

        foreach (var doc in results)
        {
            // The key is read as Int32, so any other BSON type here throws.
            var state = (CommonQueueItemState)doc["_id"].AsInt32;
            var count = doc["count"].AsInt64;

            switch (state)
            {
                case CommonQueueItemState.Pending:
                    pending = count;
                    break;
                case CommonQueueItemState.Processing:
                    processing = count;
                    break;
                case CommonQueueItemState.Completed:
                    completed = count;
                    break;
                case CommonQueueItemState.Failed:
                    failed = count;
                    break;
                case CommonQueueItemState.Canceled:
                    canceled = count;
                    break;
                case CommonQueueItemState.Skipped:
                    skipped = count;
                    break;
            }
        }

        var total = pending + processing + completed + failed + canceled + skipped;

        return new CommonQueueStatistics(pending, processing, completed, failed, canceled, skipped, total);
    }

    /// <summary>
    /// Retrieves aggregated counts of items by state for all items that match the provided filter criteria.
    /// </summary>
    /// <param name="req">The filter criteria used to select items.</param>
    /// <param name="cancellationToken">Token to cancel the asynchronous operation.</param>
    /// <returns>A <see cref="CommonQueueStatistics"/> instance with counts per state.</returns>
    public async Task<CommonQueueStatistics> GetStatisticsAsync(CommonGetAllReqDto req, CancellationToken cancellationToken = default)
    {
        // An empty request matches all items, giving collection-wide counts.
        var filter = GetFilterDefinition(req.FiltersV3, req.Filters);

        var pipeline = _collection.Aggregate()
            .Match(filter)
            .Group(new BsonDocument
            {
                { "_id", "$State" },
                { "count", new BsonDocument("$sum", 1L) }
            });

        var results = await pipeline.ToListAsync(cancellationToken);

        long pending = 0, processing = 0, completed = 0, failed = 0, canceled = 0, skipped = 0;

        foreach (var doc in results)
        {
            var state = (CommonQueueItemState)doc["_id"].AsInt32;
            var count = doc["count"].AsInt64;

            switch (state)
            {
                case CommonQueueItemState.Pending:
                    pending = count;
                    break;
                case CommonQueueItemState.Processing:
                    processing = count;
                    break;
                case CommonQueueItemState.Completed:
                    completed = count;
                    break;
                case CommonQueueItemState.Failed:
                    failed = count;
                    break;
                case CommonQueueItemState.Canceled:
                    canceled = count;
                    break;
                case CommonQueueItemState.Skipped:
                    skipped = count;
                    break;
            }
        }

        var total = pending + processing + completed + failed + canceled + skipped;

        return new CommonQueueStatistics(pending, processing, completed, failed, canceled, skipped, total);
    }
    /// <summary>
    /// Gets an item by its unique identifier.
    /// </summary>
    public async Task<CommonQueueItem?> GetByIdAsync(string itemId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(itemId);

        return (await _collection.Find(x => x.Id == itemId).FirstOrDefaultAsync(cancellationToken));
    }

    /// <summary>
    /// Gets the state of an item by its unique identifier.
    /// </summary>
    public async Task<CommonQueueItemState?> GetStateByItemIdAsync(string itemId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(itemId);

        return await _collection.Find(x => x.Id == itemId)
            .Project(item => (CommonQueueItemState?)item.State)
            .FirstOrDefaultAsync(cancellationToken);
    }

    /// <summary>
    /// Recovers orphaned items that were claimed but whose lock expired
    /// (the worker died or stopped heart-beating before completing/failing).
    /// </summary>
    public async Task<long> RecoverExpiredLocksAsync(TimeSpan lockDuration, CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(lockDuration, TimeSpan.FromSeconds(1));

        // For example, at 12:00 with a 5-minute lockDuration, Processing items started before
        // 11:55 go back to Pending.
        var cutoff = DateTime.UtcNow.Subtract(lockDuration);

        var filter = Builders<CommonQueueItem>.Filter.And(
            Builders<CommonQueueItem>.Filter.Eq(x => x.State, CommonQueueItemState.Processing),
            Builders<CommonQueueItem>.Filter.Lt(x => x.ProcessingStartedAt, cutoff));

        // Recovery does not touch EnqueuedAt or RetryCount, so recovered items keep their original
        // FIFO position and are not counted as retries.
        var update = Builders<CommonQueueItem>.Update
            .Set(x => x.State, CommonQueueItemState.Pending)
            .Set(x => x.LockId, null)
            .Set(x => x.LockedByWorker, null)
            .Set(x => x.ProcessingStartedAt, null)
            .Inc(x => x.Version, 1);

        var result = await _collection.UpdateManyAsync(filter, update, cancellationToken: cancellationToken);

        if (result.ModifiedCount > 0)
        {
            _logger.LogWarning(
                "Recovered {ModifiedCount} expired locks older than {LockDuration}. Cutoff={Cutoff}",
                result.ModifiedCount, lockDuration, cutoff);
        }

        return result.ModifiedCount;
    }

    /// <summary>
    /// Recovers orphaned items that were claimed but whose lock expired
    /// (the worker died or stopped heart-beating before completing/failing).
    /// </summary>
    public async Task RecoverExpiredLocksAsync(string workerId, string queueId, TimeSpan lockDuration,
        CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(lockDuration, TimeSpan.FromSeconds(1));

        // The cutoff rule is the same as the global overload, limited here to one queue. This
        // overload returns nothing.
        var cutoff = DateTime.UtcNow.Subtract(lockDuration);

        var filter = Builders<CommonQueueItem>.Filter.And(
            Builders<CommonQueueItem>.Filter.Ne(x => x.LockedByWorker, workerId),
            Builders<CommonQueueItem>.Filter.Eq(x => x.QueueId, queueId),
            Builders<CommonQueueItem>.Filter.Eq(x => x.State, CommonQueueItemState.Processing),
            Builders<CommonQueueItem>.Filter.Lt(x => x.ProcessingStartedAt, cutoff));

        var update = Builders<CommonQueueItem>.Update
            .Set(x => x.State, CommonQueueItemState.Pending)
            .Set(x => x.LockId, null)
            .Set(x => x.LockedByWorker, null)
            .Set(x => x.ProcessingStartedAt, null)
            .Inc(x => x.Version, 1);

        var result = await _collection.UpdateManyAsync(filter, update, cancellationToken: cancellationToken);

        if (result.ModifiedCount > 0)
        {
            _logger.LogWarning(
                "Recovered {ModifiedCount} expired locks older than {LockDuration}. Cutoff={Cutoff}",
                result.ModifiedCount, lockDuration, cutoff);
        }
    }

    public async Task<int> RequeueAnyFailedAsync(string queueId, CancellationToken cancellationToken = default)
    {
        var filter = Builders<CommonQueueItem>.Filter.And(
            Builders<CommonQueueItem>.Filter.Eq(x => x.QueueId, queueId),
            Builders<CommonQueueItem>.Filter.In(x => x.State,
            [
                CommonQueueItemState.Failed,
                CommonQueueItemState.Canceled,
                CommonQueueItemState.Skipped
            ])
        );

        // Requeue keeps EnqueuedAt and RetryCount, unlike RetryAsync, so requeued items return at
        // their original FIFO position.
        var update = Builders<CommonQueueItem>.Update
            .Set(x => x.State, CommonQueueItemState.Pending)
            .Set(x => x.LockId, null)
            .Set(x => x.LockedByWorker, null)
            .Set(x => x.ProcessingStartedAt, null)
            .Inc(x => x.Version, 1);

        var updateResult = await _collection.UpdateManyAsync(filter, update, cancellationToken: cancellationToken);

        if (updateResult.ModifiedCount > 0)
        {
            _logger.LogWarning(
                "Recovered {ModifiedCount} faild/canceled items",
                updateResult.ModifiedCount);
        }

        // MatchedCount is returned. It equals the modified count here, because every matched state
        // changes to Pending.
        return (int)updateResult.MatchedCount;
    }

    public async Task<int> RequeueFailedAsync(string queueId, CancellationToken cancellationToken = default)
    {
        var filter = Builders<CommonQueueItem>.Filter.And(
            Builders<CommonQueueItem>.Filter.Eq(x => x.QueueId, queueId),
            Builders<CommonQueueItem>.Filter.In(x => x.State,
            [
                CommonQueueItemState.Failed
            ])
        );

        var update = Builders<CommonQueueItem>.Update
            .Set(x => x.State, CommonQueueItemState.Pending)
            .Set(x => x.LockId, null)
            .Set(x => x.LockedByWorker, null)
            .Set(x => x.ProcessingStartedAt, null)
            .Inc(x => x.Version, 1);

        var updateResult = await _collection.UpdateManyAsync(filter, update, cancellationToken: cancellationToken);

        if (updateResult.ModifiedCount > 0)
        {
            _logger.LogWarning(
                "Recovered {ModifiedCount} faild/canceled items",
                updateResult.ModifiedCount);
        }

        return (int)updateResult.MatchedCount;
    }


    public async Task<long> RecoverExpiredLocksAsync(CommonGetAllReqDto req, TimeSpan lockDuration,
        CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(lockDuration, TimeSpan.FromSeconds(1));

        var cutoff = DateTime.UtcNow.Subtract(lockDuration);

        var filter = Builders<CommonQueueItem>.Filter.And(
            GetFilterDefinition(req.FiltersV3, req.Filters),
            Builders<CommonQueueItem>.Filter.Eq(x => x.State, CommonQueueItemState.Processing),
            Builders<CommonQueueItem>.Filter.Lt(x => x.ProcessingStartedAt, cutoff));

        var update = Builders<CommonQueueItem>.Update
            .Set(x => x.State, CommonQueueItemState.Pending)
            .Set(x => x.LockId, null)
            .Set(x => x.LockedByWorker, null)
            .Set(x => x.ProcessingStartedAt, null)
            .Inc(x => x.Version, 1);

        var result = await _collection.UpdateManyAsync(filter, update, cancellationToken: cancellationToken);

        if (result.ModifiedCount > 0)
        {
            _logger.LogWarning(
                "Recovered {ModifiedCount} expired locks older than {LockDuration}. Cutoff={Cutoff}",
                result.ModifiedCount, lockDuration, cutoff);
        }

        return result.ModifiedCount;
    }

    public async Task<int> RequeueAsync(CommonGetAllReqDto req, CancellationToken cancellationToken = default)
    {
        // With empty filters, every Failed, Skipped and Canceled item in the collection is
        // requeued.
        var filter = Builders<CommonQueueItem>.Filter.And(
            GetFilterDefinition(req.FiltersV3, req.Filters),
            Builders<CommonQueueItem>.Filter.In(x => x.State,
            [
                CommonQueueItemState.Failed,
                CommonQueueItemState.Skipped,
                CommonQueueItemState.Canceled
            ]));

        var update = Builders<CommonQueueItem>.Update
            .Set(x => x.State, CommonQueueItemState.Pending)
            .Set(x => x.LockId, null)
            .Set(x => x.LockedByWorker, null)
            .Set(x => x.ProcessingStartedAt, null)
            .Inc(x => x.Version, 1);

        var updateResult = await _collection.UpdateManyAsync(filter, update, cancellationToken: cancellationToken);

        if (updateResult.ModifiedCount > 0)
        {
            _logger.LogWarning(
                "Recovered {ModifiedCount} failed/canceled/skipped items",
                updateResult.ModifiedCount);
        }

        return (int)updateResult.MatchedCount;
    }

    public async Task<int> RequeueCanceledAsync(CommonGetAllReqDto req, CancellationToken cancellationToken = default)
    {
        var filter = Builders<CommonQueueItem>.Filter.And(
            GetFilterDefinition(req.FiltersV3, req.Filters),
            Builders<CommonQueueItem>.Filter.In(x => x.State,
            [
                CommonQueueItemState.Canceled
            ]));

        var update = Builders<CommonQueueItem>.Update
            .Set(x => x.State, CommonQueueItemState.Pending)
            .Set(x => x.LockId, null)
            .Set(x => x.LockedByWorker, null)
            .Set(x => x.ProcessingStartedAt, null)
            .Inc(x => x.Version, 1);

        var updateResult = await _collection.UpdateManyAsync(filter, update, cancellationToken: cancellationToken);

        if (updateResult.ModifiedCount > 0)
        {
            _logger.LogWarning(
                "Recovered {ModifiedCount} canceled items",
                updateResult.ModifiedCount);
        }

        return (int)updateResult.MatchedCount;
    }

    public async Task<int> RequeueFailedAsync(CommonGetAllReqDto req, CancellationToken cancellationToken = default)
    {
        var filter = Builders<CommonQueueItem>.Filter.And(
            GetFilterDefinition(req.FiltersV3, req.Filters),
            Builders<CommonQueueItem>.Filter.In(x => x.State,
            [
                CommonQueueItemState.Failed
            ]));

        var update = Builders<CommonQueueItem>.Update
            .Set(x => x.State, CommonQueueItemState.Pending)
            .Set(x => x.LockId, null)
            .Set(x => x.LockedByWorker, null)
            .Set(x => x.ProcessingStartedAt, null)
            .Inc(x => x.Version, 1);

        var updateResult = await _collection.UpdateManyAsync(filter, update, cancellationToken: cancellationToken);

        if (updateResult.ModifiedCount > 0)
        {
            _logger.LogWarning(
                "Recovered {ModifiedCount} faild items",
                updateResult.ModifiedCount);
        }

        return (int)updateResult.MatchedCount;
    }

    public async Task<int> RequeueSkippedAsync(CommonGetAllReqDto req, CancellationToken cancellationToken = default)
    {
        var filter = Builders<CommonQueueItem>.Filter.And(
            GetFilterDefinition(req.FiltersV3, req.Filters),
            Builders<CommonQueueItem>.Filter.In(x => x.State,
            [
                CommonQueueItemState.Skipped
            ]));

        var update = Builders<CommonQueueItem>.Update
            .Set(x => x.State, CommonQueueItemState.Pending)
            .Set(x => x.LockId, null)
            .Set(x => x.LockedByWorker, null)
            .Set(x => x.ProcessingStartedAt, null)
            .Inc(x => x.Version, 1);

        var updateResult = await _collection.UpdateManyAsync(filter, update, cancellationToken: cancellationToken);

        if (updateResult.ModifiedCount > 0)
        {
            _logger.LogWarning(
                "Recovered {ModifiedCount} skipped items",
                updateResult.ModifiedCount);
        }

        return (int)updateResult.MatchedCount;
    }

    /// <summary>
    /// Marks an item as completed and records the attempt.
    /// </summary>
    public async Task CompleteAsync(string itemId, string workerId, string lockId,
        Dictionary<string, object>? attemptProperties = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(itemId);
        ArgumentException.ThrowIfNullOrEmpty(workerId);
        ArgumentException.ThrowIfNullOrEmpty(lockId);

        var now = DateTime.UtcNow;

        // First, update the item and get ProcessingStartedAt, then push the attempt.
        var filter = Builders<CommonQueueItem>.Filter.And(
            Builders<CommonQueueItem>.Filter.Eq(x => x.Id, itemId),
            Builders<CommonQueueItem>.Filter.Eq(x => x.LockId, lockId),
            Builders<CommonQueueItem>.Filter.Eq(x => x.State, CommonQueueItemState.Processing));

        var update = Builders<CommonQueueItem>.Update
            .Set(x => x.State, CommonQueueItemState.Completed)
            .Set(x => x.CompletedAt, now)
            .Set(x => x.LockId, null)
            .Set(x => x.LockedByWorker, null)
            .Set(x => x.LastError, null)
            .Inc(x => x.Version, 1);

        // In-memory document to get ProcessingStartedAt for accurate duration penalty handling across-multi producer|worker
        var options = new FindOneAndUpdateOptions<CommonQueueItem>
        {
            ReturnDocument = ReturnDocument.After
        };

        // Get the single item with no collection scan
        var result = await _collection.FindOneAndUpdateAsync(filter, update, options, cancellationToken);

        if (result is null)
        {
            _logger.LogWarning(
                "CompleteAsync failed: item {ItemId} not found or lock mismatch. WorkerId={WorkerId}, LockId={LockId}",
                itemId, workerId, lockId);
            throw new InvalidOperationException(
                $"Item {itemId} could not be completed. It may not be in Processing state or the lock has expired.");
        }

        // Record the attempt with accurate ProcessingStartedAt from the document
        var attemptNumber = result.Attempts.Count + 1;
        var startedAt = result.ProcessingStartedAt ?? now;
        // For example, a start at 12:00:00 and a finish at 12:00:04 record 4000 ms. A missing
        // start time records zero.
        var duration = now - startedAt;
        var completeAttempt = new CommonQueueAttempt(
            AttemptNumber: attemptNumber,
            StartedAt: startedAt,
            FinishedAt: now,
            WorkerId: workerId,
            Success: true,

            ErrorMessage: null,
            Duration: duration)
        {
            Properties = attemptProperties
        };


        var pushUpdate = Builders<CommonQueueItem>.Update
            .Push(x => x.Attempts, completeAttempt);


        // This is a second, separate write. A reader between the two writes sees Completed without
        // the new attempt.
        await _collection.UpdateOneAsync(
            Builders<CommonQueueItem>.Filter.Eq(x => x.Id, itemId),
            pushUpdate,
            cancellationToken: cancellationToken);

        _logger.LogInformation(
            "Item {ItemId} completed by Worker {WorkerId}. Duration={DurationMs}ms, Attempt={Attempt}",
            itemId, workerId, duration.TotalMilliseconds, attemptNumber);
    }

    /// <summary>
    /// Marks an item as failed and records the attempt.
    /// </summary>
    public async Task FailAsync(string itemId, string workerId, string lockId, string errorMessage,
        Dictionary<string, object>? attemptProperties = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(itemId);
        ArgumentException.ThrowIfNullOrEmpty(workerId);
        ArgumentException.ThrowIfNullOrEmpty(lockId);
        ArgumentException.ThrowIfNullOrEmpty(errorMessage);

        var now = DateTime.UtcNow;
        var filter = Builders<CommonQueueItem>.Filter.And(
            Builders<CommonQueueItem>.Filter.Eq(x => x.Id, itemId),
            Builders<CommonQueueItem>.Filter.Eq(x => x.LockId, lockId),
            Builders<CommonQueueItem>.Filter.Eq(x => x.State, CommonQueueItemState.Processing));

        var update = Builders<CommonQueueItem>.Update
            .Set(x => x.State, CommonQueueItemState.Failed)
            .Set(x => x.LastError, errorMessage)
            .Set(x => x.LockId, null)
            .Set(x => x.LockedByWorker, null)
            .Inc(x => x.Version, 1);

        var options = new FindOneAndUpdateOptions<CommonQueueItem>
        {
            ReturnDocument = ReturnDocument.After
        };

        var result = await _collection.FindOneAndUpdateAsync(filter, update, options, cancellationToken);

        if (result is null)
        {
            _logger.LogWarning(
                "FailAsync failed: item {ItemId} not found or lock mismatch. WorkerId={WorkerId}, LockId={LockId}",
                itemId, workerId, lockId);
            throw new InvalidOperationException(
                $"Item {itemId} could not be marked as failed. It may not be in Processing state or the lock has expired.");
        }

        var attemptNumber = result.Attempts.Count + 1;
        // The same rules as completion apply: failing keeps ProcessingStartedAt, so the duration
        // covers the time since the claim.
        var startedAt = result.ProcessingStartedAt ?? now;
        var duration = now - startedAt;

        var failedAttemptUpdate = Builders<CommonQueueItem>.Update.Push(x => x.Attempts,
            new CommonQueueAttempt(
                AttemptNumber: attemptNumber,
                StartedAt: startedAt,
                FinishedAt: now,
                WorkerId: workerId,
                Success: false,
                ErrorMessage: errorMessage,
                Duration: duration)
            {
                Properties = attemptProperties
            }
        );

        // The attempt is pushed in a separate write after the state change, as in CompleteAsync.
        await _collection.UpdateOneAsync(
            Builders<CommonQueueItem>.Filter.Eq(x => x.Id, itemId),
            failedAttemptUpdate,
            cancellationToken: cancellationToken);

        _logger.LogWarning(
            "Item {ItemId} failed by Worker {WorkerId}. Error={Error}, Duration={DurationMs}ms, Attempt={Attempt}",
            itemId, workerId, errorMessage, duration.TotalMilliseconds, attemptNumber);
    }

    /// <summary>
    /// Resets a <see cref="CommonQueueItemState.Failed"/> or <see cref="CommonQueueItemState.Canceled"/> item back to
    /// <see cref="CommonQueueItemState.Pending"/> and increments RetryCount.
    /// </summary>
    public async Task RetryAsync(string itemId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(itemId);

        // Only Failed or Canceled items match. Skipped and Completed items cannot be retried here.
        var filter = Builders<CommonQueueItem>.Filter.And(
            Builders<CommonQueueItem>.Filter.Eq(x => x.Id, itemId),
            Builders<CommonQueueItem>.Filter.In(x => x.State,
            [
                CommonQueueItemState.Failed,
                CommonQueueItemState.Canceled
            ]));

        // Resetting EnqueuedAt moves the retried item to the back of the FIFO order.
        var update = Builders<CommonQueueItem>.Update
            .Set(x => x.State, CommonQueueItemState.Pending)
            .Set(x => x.EnqueuedAt, DateTime.UtcNow)
            .Set(x => x.LockId, null)
            .Set(x => x.LockedByWorker, null)
            .Set(x => x.ProcessingStartedAt, null)
            .Set(x => x.LastError, null)
            .Set(x => x.CanceledAt, null)
            .Inc(x => x.RetryCount, 1)
            .Inc(x => x.Version, 1);

        var result = await _collection.UpdateOneAsync(filter, update, cancellationToken: cancellationToken);

        // MatchedCount is zero when the item is missing or is not Failed or Canceled. Both cases
        // throw.
        if (result.MatchedCount == 0)
        {
            _logger.LogWarning(
                "RetryAsync failed: item {ItemId} not found or not in Failed/Canceled state",
                itemId);
            throw new InvalidOperationException(
                $"Item {itemId} cannot be retried. It must be in Failed or Canceled state.");
        }

        _logger.LogInformation(
            "Item {ItemId} manually retried. New RetryCount={RetryCount}",
            itemId, "unknown");
    }


    /// <summary>
    /// Resets all <see cref="CommonQueueItemState.Failed"/> and <see cref="CommonQueueItemState.Canceled"/>
    /// items in the specified queue back to <see cref="CommonQueueItemState.Pending"/>, optionally
    /// incrementing <see cref="CommonQueueItem.RetryCount"/> for each.
    /// </summary>
    public async Task<long> RetryQueueItemsAsync(string queueId,
        bool incRetry = true, int maxRetry = 3,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(queueId);

        var filter = Builders<CommonQueueItem>.Filter.And(
            Builders<CommonQueueItem>.Filter.Eq(x => x.QueueId, queueId),
            Builders<CommonQueueItem>.Filter.Lt(x => x.RetryCount, maxRetry),
            Builders<CommonQueueItem>.Filter.In(x => x.State,
            [
                CommonQueueItemState.Failed,
                CommonQueueItemState.Canceled
            ])
        );

        var update = Builders<CommonQueueItem>.Update
            .Set(x => x.State, CommonQueueItemState.Pending)
            .Set(x => x.EnqueuedAt, DateTime.UtcNow)
            .Set(x => x.LockId, null)
            .Set(x => x.LockedByWorker, null)
            .Set(x => x.ProcessingStartedAt, null)
            .Set(x => x.LastError, null)
            .Set(x => x.CanceledAt, null)
            .Inc(x => x.RetryCount, incRetry ? 1 : 0)
            .Inc(x => x.Version, 1);

        var updateResult = await _collection.UpdateManyAsync(filter, update, cancellationToken: cancellationToken);

        if (updateResult.ModifiedCount > 0)
        {
            _logger.LogWarning(
                "Retried {ModifiedCount} Failed, Canceled in QueueId: {QueueId}",
                updateResult.ModifiedCount, queueId);
        }

        return updateResult.ModifiedCount;
    }

    public async Task RequeueForParentDependencyAsync(string itemId, string workerId, string lockId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(itemId);
        ArgumentException.ThrowIfNullOrEmpty(workerId);
        ArgumentException.ThrowIfNullOrEmpty(lockId);

        // The item must still be held by this worker under this lock. Otherwise the method throws.
        var item = await _collection.Find(
            Builders<CommonQueueItem>.Filter.And(
                Builders<CommonQueueItem>.Filter.Eq(x => x.Id, itemId),
                Builders<CommonQueueItem>.Filter.Eq(x => x.LockedByWorker, workerId),
                Builders<CommonQueueItem>.Filter.Eq(x => x.LockId, lockId)
            )).FirstOrDefaultAsync(cancellationToken);

        if (item == null)
        {
            _logger.LogWarning("RequeueForParentDependencyAsync: item {ItemId} not found or lock mismatch", itemId);
            throw new InvalidOperationException($"Item {itemId} not found or lock mismatch.");
        }

        // The cap is checked against the value read above. For example, with a maximum of 5 and a
        // count already at 5, the item moves to Failed instead of Pending.
        if (item.ParentDependencyRequeueCount >= item.MaxParentDependencyRequeues)
        {
            var failFilter = Builders<CommonQueueItem>.Filter.Eq(x => x.Id, itemId);
            var failUpdate = Builders<CommonQueueItem>.Update
                .Set(x => x.State, CommonQueueItemState.Failed)
                .Set(x => x.LastError, $"Parent dependency unresolved after {item.MaxParentDependencyRequeues} requeues.")
                .Set(x => x.LockId, null)
                .Set(x => x.LockedByWorker, null)
                .Set(x => x.ProcessingStartedAt, null)
                .Inc(x => x.Version, 1);

            await _collection.UpdateOneAsync(failFilter, failUpdate, cancellationToken: cancellationToken);
            _logger.LogError("Item {ItemId} exceeded MaxParentDependencyRequeues ({Max}). Transitioned to Failed.",
                itemId, item.MaxParentDependencyRequeues);
            return;
        }

        // The lock is checked again, so a recovery or cancel that ran after the read makes
        // MatchedCount zero instead of requeueing an item this worker no longer holds.
        var requeueFilter = Builders<CommonQueueItem>.Filter.And(
            Builders<CommonQueueItem>.Filter.Eq(x => x.Id, itemId),
            Builders<CommonQueueItem>.Filter.Eq(x => x.LockedByWorker, workerId),
            Builders<CommonQueueItem>.Filter.Eq(x => x.LockId, lockId)
        );

        // The requeue resets EnqueuedAt, which sends the item to the back of the queue. It also
        // sets the waiting flag and counts the requeue toward the cap.
        var requeueUpdate = Builders<CommonQueueItem>.Update
            .Set(x => x.State, CommonQueueItemState.Pending)
            .Set(x => x.EnqueuedAt, DateTime.UtcNow)
            .Set(x => x.LockId, null)
            .Set(x => x.LockedByWorker, null)
            .Set(x => x.ProcessingStartedAt, null)
            .Set(x => x.WaitingForParentDependency, true)
            .Inc(x => x.ParentDependencyRequeueCount, 1)
            .Inc(x => x.Version, 1);

        var result = await _collection.UpdateOneAsync(requeueFilter, requeueUpdate, cancellationToken: cancellationToken);

        if (result.MatchedCount == 0)
        {
            _logger.LogWarning("RequeueForParentDependencyAsync race condition on item {ItemId}", itemId);
            throw new InvalidOperationException($"Item {itemId} could not be requeued due to a concurrent modification.");
        }

        // The logged count is the value read earlier plus one, matching the increment just
        // written.
        _logger.LogInformation("Item {ItemId} requeued for parent dependency. ParentDependencyRequeueCount={Count}",
            itemId, item.ParentDependencyRequeueCount + 1);
    }
}
