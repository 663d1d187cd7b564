/*
 * Contract for a persistent work queue whose items carry a queue id, a root queue id and an
 * optional parent queue id. Producers enqueue single items, lists, or async streams in batches.
 * Workers claim items under a time-limited lock. They then complete an item, fail it, or requeue
 * it for a parent dependency, passing the worker id and lock id back each time. Expired locks can
 * be recovered, and failed, canceled or skipped items requeued. Cancellation works by root, queue
 * or parent id, or by a filter request, and statistics are available per queue, per root or by
 * filter.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.CommonQueueStores.Payload;
using BuildingBlocks.CommonQueueStores.Models;
using BuildingBlocks.NoSql;

namespace BuildingBlocks.CommonQueueStores;

public interface ICommonQueueStore : IHasNoSqlEnsureIndexes
{
    /// <summary>
    /// Reads the async record stream and enqueues it. batchSize defaults to 1000 and
    /// maxRecordsCount defaults to -1. The optional mapToEnvelope turns each payload plus a long
    /// into a CommonQueuePayloadEnvelope. Unlike the item overloads, parentQueueId is required
    /// here.
    /// </summary>
    Task<int> EnqueueAsync<TPayload>(IAsyncEnumerable<TPayload> records,
        string queueId,
        string rootQueueId,
        string parentQueueId,
        int batchSize = 1000,
        int maxRecordsCount = -1,
        DateTime? expiresAt = null,
        Func<TPayload, long, CommonQueuePayloadEnvelope>? mapToEnvelope = null,
        CancellationToken cancellationToken = default)
        where TPayload : class;

    Task EnqueueItemAsync<TPayload>(TPayload payload, string queueId, string rootQueueId, string? parentQueueId = null, DateTime? expiresAt = null, CancellationToken cancellationToken = default) where TPayload : class;

    /// <summary>
    /// Also takes an Action&lt;CommonQueueItem&gt;, which gives the caller the queue item itself.
    /// </summary>
    Task EnqueueItemWithActionAsync<TPayload>(TPayload payload, Action<CommonQueueItem> action, string queueId, string rootQueueId, string? parentQueueId = null, DateTime? expiresAt = null, CancellationToken cancellationToken = default) where TPayload : class;

    Task EnqueueItemsAsync<TPayload>(IEnumerable<TPayload> payloads, string queueId, string rootQueueId, string? parentQueueId = null, DateTime? expiresAt = null, CancellationToken cancellationToken = default)
        where TPayload : class;

    /// <summary>
    /// Claims hold for lockDuration. The single-item claim returns a nullable item, so callers must
    /// handle null.
    /// </summary>
    Task<CommonQueueItem?> ClaimNextAsync(string queueId, string workerId, TimeSpan lockDuration, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<CommonQueueItem>> ClaimBatchAsync(string queueId, string workerId, int batchSize, TimeSpan lockDuration, CancellationToken cancellationToken = default);

    /// <summary>
    /// Complete and Fail both need the worker id and lock id from the claim, plus optional
    /// per-attempt properties. Fail also records an error message.
    /// </summary>
    Task CompleteAsync(string itemId,
        string workerId,
        string lockId,
        Dictionary<string, object>? attemptProperties = null,
        CancellationToken cancellationToken = default);

    Task FailAsync(string itemId,
        string workerId,
        string lockId,
        string errorMessage,
        Dictionary<string, object>? attemptProperties = null,
        CancellationToken cancellationToken = default);

    Task RetryAsync(string itemId, CancellationToken cancellationToken = default);

    /// <summary>
    /// incRetry defaults to true and maxRetry defaults to 3. The result is a long.
    /// </summary>
    Task<long> RetryQueueItemsAsync(
        string queueId,
        bool incRetry = true,
        int maxRetry = 3,
        CancellationToken cancellationToken = default);

    Task RequeueForParentDependencyAsync(string itemId, string workerId, string lockId, CancellationToken cancellationToken = default);

    /// <summary>
    /// The cancel methods take arrays so that several ids are handled in one call. Cancelling by
    /// parent id is also scoped to a root queue id. All of them return long counts.
    /// </summary>
    Task<long> CancelByRootQueueIdAsync(string[] rootQueueId, CancellationToken cancellationToken = default);
    Task<long> CancelByQueueIdAsync(string[] queueId, CancellationToken cancellationToken = default);
    Task<long> CancelByParentQueueIdAsync(string rootQueueId, string[] parentQueueId, CancellationToken cancellationToken = default);
    Task<long> CancelBulkAsync(CommonGetAllReqDto req, CancellationToken cancellationToken = default);
    /// <summary>
    /// RecoverExpiredLocksAsync has three overloads: across queues, for one queue and worker id,
    /// and by filter request. Only the one-queue overload returns no count.
    /// </summary>
    Task<long> RecoverExpiredLocksAsync(TimeSpan lockDuration, CancellationToken cancellationToken = default);
    Task RecoverExpiredLocksAsync(string curentWorkerId, string queueId, TimeSpan lockDuration, CancellationToken cancellationToken = default);

    Task<int> RequeueAnyFailedAsync(string queueId, CancellationToken cancellationToken = default);
    Task<int> RequeueFailedAsync(string queueId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Filter-based counterparts of the recovery and requeue methods. Each one is scoped by a
    /// CommonGetAllReqDto instead of a queue id.
    /// </summary>
    Task<long> RecoverExpiredLocksAsync(CommonGetAllReqDto req, TimeSpan lockDuration, CancellationToken cancellationToken = default);
    Task<int> RequeueAsync(CommonGetAllReqDto req, CancellationToken cancellationToken = default);
    Task<int> RequeueCanceledAsync(CommonGetAllReqDto req, CancellationToken cancellationToken = default);
    Task<int> RequeueFailedAsync(CommonGetAllReqDto req, CancellationToken cancellationToken = default);
    Task<int> RequeueSkippedAsync(CommonGetAllReqDto req, CancellationToken cancellationToken = default);
    Task<CommonQueueStatistics> GetStatisticsAsync(string queueId, CancellationToken cancellationToken = default);
    Task<CommonQueueStatistics> GetStatisticsByRootQueueIdAsync(string rootQueueId, CancellationToken cancellationToken = default);
    Task<CommonQueueItem?> GetByIdAsync(string itemId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns only the nullable state instead of the whole item.
    /// </summary>
    Task<CommonQueueItemState?> GetStateByItemIdAsync(string itemId, CancellationToken cancellationToken = default);
    Task<CommonQueueStatistics> GetStatisticsAsync(CommonGetAllReqDto req, CancellationToken cancellationToken = default);
}
