/*
 * Tests ICommonQueueStore operations one at a time against the shared host's Mongo database:
 * enqueue variants, claiming, completing and failing under a lock, retries, requeues, lock
 * recovery, cancellation, statistics and index creation. Each test takes fresh queue and root ids
 * from NewId, and two tests use a tenant of their own, so tests sharing the database do not
 * disturb each other's counts. Stats builds the expected statistics record, and Where builds a
 * one-field request filter for the filter-based overloads. Items move through claims and
 * completions in the order each test sets up, and the expected counts follow that order.
 */
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.CommonQueueStores;
using BuildingBlocks.CommonQueueStores.Models;
using BuildingBlocks.CommonQueueStores.Payload;
using BuildingBlocks.LordezoTenants.Models;
using BuildingBlocks.Web;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Bson;
using MongoDB.Driver;
using Xunit;
using static BuildingBlocks.Tests.Queue.QueueHost;

namespace BuildingBlocks.Tests.Queue;

public class QueueStoreTests
{
    /// <summary>
    /// Lock duration passed to every claim; only the recovery test relies on locks counting as
    /// expired, and it does that by passing a shorter expiry.
    /// </summary>
    private static readonly TimeSpan Lock = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Builds a request with one filter keyed by field name, Eq by default; for example
    /// Where("QueueId", q) selects the items of queue q.
    /// </summary>
    private static CommonGetAllReqDto Where(string field, string value, CommonCondOpValue op = CommonCondOpValue.Eq)
        => new() { Filters = { [field] = new CommonPropFilterItemDto { Value = value, ConOp = op } } };

    /// <summary>
    /// Yields s1 to sN, each after Task.Yield, so EnqueueAsync receives a stream that really
    /// completes asynchronously.
    /// </summary>
    private static async IAsyncEnumerable<Job> Jobs(int count)
    {
        for (var i = 1; i <= count; i++)
        {
            await Task.Yield();
            yield return new Job { Name = $"s{i}" };
        }
    }

    /// <summary>
    /// Total is the sum of the five state counts and the sixth value is fixed at 0; for example
    /// Stats(1, 1, 1, 1) is one each pending, processing, completed and failed, no canceled, total
    /// 4.
    /// </summary>
    private static CommonQueueStatistics Stats(long pending, long processing = 0, long completed = 0, long failed = 0, long canceled = 0)
        => new(pending, processing, completed, failed, canceled, 0, pending + processing + completed + failed + canceled);

    [Fact(Timeout = 30000)]
    public async Task Enqueues_one_one_with_an_action_many_and_a_stream_in_batches_stamping_the_user()
    {
        var store = await StoreAsync();
        var q = NewId();
        var job = new Job { Name = "one" };
        // Kept so its Ref can be compared after the round trip.
        await store.EnqueueItemAsync(job, q, "root");
        CommonQueueItem? acted = null;
        // The action receives the item before it is stored; it captures the item and sets
        // MaxParentDependencyRequeues to 7, and both are checked below.
        await store.EnqueueItemWithActionAsync(new Job { Name = "acted" }, i => (acted = i).MaxParentDependencyRequeues = 7, q, "root", "parent");
        await store.EnqueueItemsAsync([new Job { Name = "m1" }, new Job { Name = "m2" }], q, "root");
        // Of ten streamed jobs only four are taken, because maxRecordsCount is 4; the mapper
        // receives a counter starting at 1, which produces "s1#1" to "s4#4".
        Assert.Equal(4, await store.EnqueueAsync(Jobs(10), q, "root", "parent", batchSize: 3, maxRecordsCount: 4,
            mapToEnvelope: (j, n) => CommonQueuePayloadEnvelope.Create(new Job { Name = $"{j.Name}#{n}" })));

        var items = new List<CommonQueueItem>();
        // Claims until the queue is empty; the expected order is the enqueue order.
        while (await store.ClaimNextAsync(q, "w", Lock) is { } item)
            items.Add(item);
        Assert.Equal(["one", "acted", "m1", "m2", "s1#1", "s2#2", "s3#3", "s4#4"], items.Select(i => i.DeserializePayload<Job>().Name));
        Assert.Equal(job.Ref, items[0].DeserializePayload<Job>().Ref);
        // Every item's metadata carries the user and correlation id of the scope opened by
        // StoreAsync.
        Assert.All(items, i => Assert.Equal(("test-job", "u-1", "bob", "corr-1"),
            (i.PayloadTypeName, i.PayloadMetadata["UserId"], i.PayloadMetadata["UserName"], i.PayloadMetadata["CorrelationId"])));
        // The captured item is the stored one: same id, limit 7 and parent queue "parent".
        Assert.Equal((acted!.Id, 7, "parent"), (items[1].Id, items[1].MaxParentDependencyRequeues, items[1].ParentQueueId));
        Assert.Equal(typeof(Job), (await AppAsync()).Services.GetRequiredService<CommonQueuePayloadTypeRegistry>().Resolve(items[0].PayloadTypeName));
    }

    [Fact(Timeout = 30000)]
    public async Task Claims_one_and_batches_oldest_first_and_two_workers_never_claim_the_same_item()
    {
        var store = await StoreAsync();
        var q = NewId();
        await store.EnqueueItemsAsync(Enumerable.Range(1, 30).Select(i => new Job { Name = $"{i}" }), q, "root");

        var first = await store.ClaimNextAsync(q, "w0", Lock);
        Assert.Equal(("1", CommonQueueItemState.Processing, "w0"), (first!.DeserializePayload<Job>().Name, first.State, first.LockedByWorker));
        var batch = await store.ClaimBatchAsync(q, "w0", 3, Lock);
        // Batch order is not relied on, so names are ordered first; all three items share one lock
        // id.
        Assert.Equal(["2", "3", "4"], batch.Select(i => i.DeserializePayload<Job>().Name).Order());
        Assert.Single(batch.Select(i => i.LockId).Distinct());

        // Each drain uses its own store from a new scope and claims two at a time until a claim
        // returns nothing.
        async Task<List<string>> DrainAsync(string worker)
        {
            var mine = new List<string>();
            var own = await StoreAsync();
            while (await own.ClaimBatchAsync(q, worker, 2, Lock) is { Count: > 0 } claimed)
                mine.AddRange(claimed.Select(i => i.Id));
            return mine;
        }
        var runs = await Task.WhenAll(DrainAsync("w1"), DrainAsync("w2"));
        // Of 30 items, 1 and 3 are already claimed, which leaves 26; disjoint id lists show that
        // no item was claimed twice.
        Assert.Equal(26, runs.Sum(r => r.Count));
        Assert.Empty(runs[0].Intersect(runs[1]));
        // Nothing has been completed, so all 30 stay Processing.
        Assert.Equal(Stats(0, 30), await store.GetStatisticsAsync(q));
    }

    [Fact(Timeout = 30000)]
    public async Task Completes_and_fails_under_the_held_lock_recording_the_attempt()
    {
        var store = await StoreAsync();
        var q = NewId();
        await store.EnqueueItemsAsync([new Job(), new Job(), new Job()], q, "root");
        var (a, b, c) = (await store.ClaimNextAsync(q, "w", Lock), await store.ClaimNextAsync(q, "w", Lock), await store.ClaimNextAsync(q, "w", Lock));

        // A wrong lock id is rejected with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.CompleteAsync(a!.Id, "w", "other-lock"));
        // The properties passed here end up on the attempt record.
        await store.CompleteAsync(a!.Id, "w", a.LockId!, new() { ["k"] = "v" });
        await store.FailAsync(b!.Id, "w", b.LockId!, "boom");
        // Cancels c while it is still locked; completing it afterwards, even with its real lock
        // id, is rejected.
        await store.CancelByQueueIdAsync([q]);
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.CompleteAsync(c!.Id, "w", c.LockId!));

        var done = await store.GetByIdAsync(a.Id);
        // Completion clears the lock id and records attempt 1 as successful, with a finish time.
        Assert.Equal((CommonQueueItemState.Completed, (string?)null), (done!.State, done.LockId));
        Assert.Equal((1, true, (object)"v"), (done.Attempts.Single().AttemptNumber, done.Attempts[0].Success, done.Attempts[0].Properties!["k"]));
        Assert.NotNull(done.Attempts[0].FinishedAt);
        var failed = await store.GetByIdAsync(b.Id);
        Assert.Equal((CommonQueueItemState.Failed, "boom", false), (failed!.State, failed.LastError, failed.Attempts.Single().Success));
        Assert.Equal(CommonQueueItemState.Canceled, await store.GetStateByItemIdAsync(c!.Id));
    }

    [Fact(Timeout = 30000)]
    public async Task Retries_one_item_and_a_queue_up_to_the_retry_limit()
    {
        var store = await StoreAsync();
        var q = NewId();
        await store.EnqueueItemsAsync([new Job(), new Job()], q, "root");
        var (a, b) = (await store.ClaimNextAsync(q, "w", Lock), await store.ClaimNextAsync(q, "w", Lock));
        await store.FailAsync(a!.Id, "w", a.LockId!, "boom");
        await store.FailAsync(b!.Id, "w", b.LockId!, "boom");

        // Retrying a failed item makes it Pending again, raises RetryCount to 1 and clears
        // LastError.
        await store.RetryAsync(a.Id);
        var retried = await store.GetByIdAsync(a.Id);
        Assert.Equal((CommonQueueItemState.Pending, 1, (string?)null), (retried!.State, retried.RetryCount, retried.LastError));
        // Retrying the item again, now that it is Pending, throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.RetryAsync(a.Id));

        // With maxRetry 1, exactly one item is retried, and a repeat call retries none; afterwards
        // both items are Pending.
        Assert.Equal(1, await store.RetryQueueItemsAsync(q, maxRetry: 1));
        Assert.Equal(0, await store.RetryQueueItemsAsync(q, maxRetry: 1));
        Assert.Equal(Stats(2), await store.GetStatisticsAsync(q));
    }

    [Fact(Timeout = 30000)]
    public async Task Requeues_by_queue_and_by_request_filter()
    {
        var store = await StoreAsync();
        var (q1, q2) = (NewId(), NewId());
        // Each queue ends with one Failed item, one Canceled while Processing and one Canceled
        // while Pending.
        foreach (var q in new[] { q1, q2 })
        {
            await store.EnqueueItemsAsync([new Job(), new Job(), new Job()], q, "root");
            var f = await store.ClaimNextAsync(q, "w", Lock);
            await store.ClaimNextAsync(q, "w", Lock);
            await store.FailAsync(f!.Id, "w", f.LockId!, "boom");
            await store.CancelByQueueIdAsync([q]);
        }

        // Only the single Failed item comes back here.
        Assert.Equal(1, await store.RequeueFailedAsync(q1));
        // The remaining two are the canceled items, so RequeueAnyFailedAsync also covers Canceled.
        Assert.Equal(2, await store.RequeueAnyFailedAsync(q1));
        Assert.Equal(Stats(3), await store.GetStatisticsAsync(q1));

        // No item in q2 was skipped, so nothing is requeued.
        Assert.Equal(0, await store.RequeueSkippedAsync(Where("QueueId", q2)));
        Assert.Equal(1, await store.RequeueFailedAsync(Where("QueueId", q2)));
        Assert.Equal(2, await store.RequeueCanceledAsync(Where("QueueId", q2)));
        await store.CancelByQueueIdAsync([q2]);
        // After cancelling all three again, the general requeue returns every one of them to
        // Pending.
        Assert.Equal(3, await store.RequeueAsync(Where("QueueId", q2)));
        Assert.Equal(Stats(3), await store.GetStatisticsAsync(q2));
    }

    [Fact(Timeout = 30000)]
    public async Task Requeues_for_a_parent_dependency_until_the_limit_then_fails()
    {
        var store = await StoreAsync();
        var q = NewId();
        // Allows a single requeue for the parent dependency.
        await store.EnqueueItemWithActionAsync(new Job(), i => i.MaxParentDependencyRequeues = 1, q, "root", "parent");

        var item = await store.ClaimNextAsync(q, "w", Lock);
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.RequeueForParentDependencyAsync(item!.Id, "w", "other-lock"));
        await store.RequeueForParentDependencyAsync(item!.Id, "w", item.LockId!);
        var requeued = await store.GetByIdAsync(item.Id);
        // The first requeue makes the item Pending again, marks it as waiting for its parent,
        // counts 1 and frees the lock.
        Assert.Equal((CommonQueueItemState.Pending, true, 1, (string?)null), (requeued!.State, requeued.WaitingForParentDependency, requeued.ParentDependencyRequeueCount, requeued.LockId));

        item = await store.ClaimNextAsync(q, "w", Lock);
        // A second requeue goes past the limit of 1, so the item ends Failed instead.
        await store.RequeueForParentDependencyAsync(item!.Id, "w", item.LockId!);
        Assert.Equal(CommonQueueItemState.Failed, await store.GetStateByItemIdAsync(item.Id));
    }

    [Fact(Timeout = 30000)]
    public async Task Recovers_expired_locks_everywhere_except_the_callers_own_and_by_filter()
    {
        // A tenant of its own: recovery over all queues must not touch the other tests' items.
        var store = await StoreAsync(new ApplicationTenantInfo { Id = "recover-tenant", Identifier = "recover" });
        var (q1, q2, q3) = (NewId(), NewId(), NewId());
        // In each queue, worker "mine" claims one item and worker "dead" the other.
        foreach (var q in new[] { q1, q2, q3 })
        {
            await store.EnqueueItemsAsync([new Job(), new Job()], q, "root");
            await store.ClaimNextAsync(q, "mine", Lock);
            await store.ClaimNextAsync(q, "dead", Lock);
        }
        // With a five-minute expiry, locks taken a moment ago do not count as expired.
        Assert.Equal(0, await store.RecoverExpiredLocksAsync(Where("QueueId", q3), TimeSpan.FromMinutes(5)));
        // Waits past the one-second expiry used below.
        await Task.Delay(1100);

        // Recovers q1 while sparing worker "mine", so only the item held by "dead" returns to
        // Pending and one stays Processing.
        await store.RecoverExpiredLocksAsync("mine", q1, TimeSpan.FromSeconds(1));
        Assert.Equal(Stats(1, 1), await store.GetStatisticsAsync(q1));
        Assert.Equal(2, await store.RecoverExpiredLocksAsync(Where("QueueId", q3), TimeSpan.FromSeconds(1)));
        // The all-queue call finds the three still locked: both items in q2 and the item "mine"
        // holds in q1.
        Assert.Equal(3, await store.RecoverExpiredLocksAsync(TimeSpan.FromSeconds(1)));
        Assert.Equal(Stats(2), await store.GetStatisticsAsync(q2));
    }

    [Fact(Timeout = 30000)]
    public async Task Cancels_by_root_queue_parent_and_in_bulk_signalling_the_workers_tokens()
    {
        var app = await AppAsync();
        var store = await StoreAsync();
        var (r1, r2, r3, r4, q) = (NewId(), NewId(), NewId(), NewId(), NewId());
        // Four roots, each with queue "<root>-q" holding two items under parent p1; r3 also gets
        // one item under parent p2.
        foreach (var r in new[] { r1, r2, r3, r4 })
            await store.EnqueueItemsAsync([new Job(), new Job()], $"{r}-q", r, "p1");
        await store.EnqueueItemAsync(new Job(), $"{r3}-q", r3, "p2");
        // In r1 one item is completed and one left Processing, so cancelling r1 changes only one
        // item.
        var done = await store.ClaimNextAsync($"{r1}-q", "w", Lock);
        await store.CompleteAsync(done!.Id, "w", done.LockId!);
        await store.ClaimNextAsync($"{r1}-q", "w", Lock);

        CancellationToken Token(string id) => new DistributedProcessCancellationToken(id).GetOrCreateProcessCancellation(app.Services).Token;
        // Tokens for a root, a queue and a parent-queue id are created before cancelling; each
        // cancel is expected to signal its matching token.
        var tokens = new[] { Token($"common-queue:{Alpha.Id}:root-queue:{r1}"), Token($"common-queue:{Alpha.Id}:queue:{r2}-q"), Token($"common-queue:{Alpha.Id}:parent-queue:{r3}:p1") };

        // Counts: r1 one, because the completed item stays; r2-q two; r3 under p1 two, leaving the
        // p2 item; r4 two through the RootQueueId filter.
        Assert.Equal(1, await store.CancelByRootQueueIdAsync([r1]));
        Assert.Equal(2, await store.CancelByQueueIdAsync([$"{r2}-q"]));
        Assert.Equal(2, await store.CancelByParentQueueIdAsync(r3, ["p1"]));
        Assert.Equal(2, await store.CancelBulkAsync(Where("RootQueueId", r4)));

        Assert.True(await EventuallyAsync(() => Task.FromResult(tokens.All(t => t.IsCancellationRequested))));
        // r3 keeps its p2 item Pending beside the two canceled items.
        Assert.Equal(Stats(1, canceled: 2), await store.GetStatisticsByRootQueueIdAsync(r3));
        Assert.Equal(Stats(0, completed: 1, canceled: 1), await store.GetStatisticsByRootQueueIdAsync(r1));
    }

    [Fact(Timeout = 30000)]
    public async Task Cancellation_service_cancels_imports_and_steps_and_tells_a_canceled_root()
    {
        await using var scope = (await AppAsync()).Services.CreateTenantAsyncScope(Alpha);
        var (store, cancel) = (scope.ServiceProvider.GetRequiredService<ICommonQueueStore>(), scope.ServiceProvider.GetRequiredService<ICommonQueueCancellationService>());
        var (r1, r2, r3) = (NewId(), NewId(), NewId());
        // One pending item per root, in the queue "<root>-q".
        foreach (var r in new[] { r1, r2, r3 })
            await store.EnqueueItemAsync(new Job(), $"{r}-q", r);
        Assert.False(await cancel.IsCanceledAsync(r1));

        // Roots go in as one comma-separated string; r3 is canceled through its queue id instead,
        // yet IsCanceledAsync is asked by root id in every case.
        await cancel.CancelImportAsync($"{r1},{r2}");
        await cancel.CancelStepExecutionAsync($"{r3}-q");
        Assert.True(await cancel.IsCanceledAsync(r1) && await cancel.IsCanceledAsync(r2) && await cancel.IsCanceledAsync(r3));
    }

    [Fact(Timeout = 30000)]
    public async Task Counts_states_by_queue_root_and_filter_and_reads_items()
    {
        var store = await StoreAsync();
        var (q, r) = (NewId(), NewId());
        // Four items: a is completed, b failed, c left Processing and the fourth still Pending.
        await store.EnqueueItemsAsync([new Job(), new Job(), new Job(), new Job()], q, r);
        var (a, b, c) = (await store.ClaimNextAsync(q, "w", Lock), await store.ClaimNextAsync(q, "w", Lock), await store.ClaimNextAsync(q, "w", Lock));
        await store.CompleteAsync(a!.Id, "w", a.LockId!);
        await store.FailAsync(b!.Id, "w", b.LockId!, "boom");

        var expected = Stats(1, 1, 1, 1);
        Assert.Equal(expected, await store.GetStatisticsAsync(q));
        // The same counts are expected by queue id, by root id and by a RootQueueId filter.
        Assert.Equal(expected, await store.GetStatisticsByRootQueueIdAsync(r));
        Assert.Equal(expected, await store.GetStatisticsAsync(Where("RootQueueId", r)));
        Assert.Equal(c!.LockId, (await store.GetByIdAsync(c.Id))!.LockId);
        Assert.Equal(CommonQueueItemState.Processing, await store.GetStateByItemIdAsync(c.Id));
        // A well-formed ObjectId that no item has; both reads return null rather than throwing.
        var missing = ObjectId.GenerateNewId().ToString();
        Assert.Null(await store.GetByIdAsync(missing));
        Assert.Null(await store.GetStateByItemIdAsync(missing));
    }

    [Fact(Timeout = 30000)]
    public async Task Ensures_the_indexes_once_per_tenant_collection()
    {
        // A tenant of its own, so the index list belongs to this test alone.
        var store = await StoreAsync(new ApplicationTenantInfo { Id = "idx-tenant", Identifier = "idx" });
        await store.EnsureIndexesAsync();
        // Called twice; the second call must neither fail nor change the index set counted below.
        await store.EnsureIndexesAsync();

        // Read from Mongo by index name, under the collection name expected for this tenant.
        var indexes = (await Collection("common_queue_svc_production_idx_tenant").Indexes.List().ToListAsync()).ToDictionary(i => i["name"].AsString);
        var names = indexes.Keys.ToList();
        Assert.Equal(18, names.Count);
        // In MongoDB, expireAfterSeconds 0 on ExpiresAt removes a document once the time in that
        // field has passed.
        Assert.Equal(0, indexes["ExpiresAt_1"]["expireAfterSeconds"].ToDouble());
        // A sparse index leaves out documents that have no lock id field.
        Assert.True(indexes["idx_common_queue_svc_production_idx_tenant_lock_id"]["sparse"].AsBoolean);
        // The partial filter limits this index to documents whose State equals 1.
        Assert.Equal(new BsonDocument("State", 1), indexes["idx_common_queue_svc_production_idx_tenant_stale_lock_recovery"]["partialFilterExpression"]);
        Assert.Contains("idx_common_queue_svc_production_idx_tenant_claim_next", names);
        Assert.Contains("idx_pt_common_queue_svc_production_idx_tenant_queue", names);
    }
}
