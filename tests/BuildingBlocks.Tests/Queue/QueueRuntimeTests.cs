/*
 * Runs the queue machinery end to end: hosted workers draining tenant queues through JobProcessor,
 * a per-tenant cancellation of a running item, process cancellation with and without Redis, the
 * separate inbox store, the enabled check and event topic keys. Worker tests start the worker by
 * hand and stop it in finally, so a failing assertion does not leave it running. Because
 * JobProcessor keeps static state, assertions filter Seen by tenant and name. Tests that need
 * their own settings or isolation start a host with StartAsync and dispose it.
 */
using BuildingBlocks.CommonQueueStores;
using BuildingBlocks.CommonQueueStores.Models;
using BuildingBlocks.CommonQueueStores.Payload;
using BuildingBlocks.Core.Event;
using BuildingBlocks.EventBus.Attr;
using BuildingBlocks.EventBus.QueueStores;
using BuildingBlocks.LordezoTenants.Models;
using BuildingBlocks.NoSql.Services;
using BuildingBlocks.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MongoDB.Bson;
using MongoDB.Driver;
using Xunit;
using static BuildingBlocks.Tests.Queue.QueueHost;

namespace BuildingBlocks.Tests.Queue;

public class QueueRuntimeTests
{
    /// <summary>
    /// The service placeholder in this event name is expected to become AppOptions.Name, giving
    /// "svc.orders-created".
    /// </summary>
    [EventName("__SANEDTENANTSERVICE__.orders-created")]
    public class OrdersCreated : IIntegrationEvent;

    /// <summary>
    /// Has no EventName, so its topic key is expected to fall back to the type name.
    /// </summary>
    public class PlainEvent : IIntegrationEvent;

    /// <summary>
    /// Names its queue by overriding QueueId, passing no queue id to the base.
    /// </summary>
    public class NamedQueueWorker(IServiceScopeFactory factory, ILogger<NamedQueueWorker> logger, IOptionsMonitor<CommonQueueWorkerSettings<NamedQueueWorker>> options)
        : AbstractCommonQueueWorkerTenantsBackgroundService<NamedQueueWorker>(factory, logger, options, null!)
    {
        /// <summary>
        /// A fresh id per process keeps this queue apart from every other queue on the shared host.
        /// </summary>
        public static readonly string Queue = NewId();
        protected override string QueueId => Queue;
    }

    [Fact(Timeout = 30000)]
    public async Task Queue_worker_service_drains_each_tenants_queue_through_the_processors()
    {
        var app = await AppAsync();
        var store = await StoreAsync();
        // Four items in tenant alpha, one of which makes JobProcessor throw, so the expected
        // totals are three Completed and one Failed.
        await store.EnqueueItemsAsync([new Job { Name = "d1" }, new Job { Name = "bad" }, new Job { Name = "d2" }, new Job { Name = "d3" }], "drain-q", "root");

        // The worker is taken from the registered hosted services and started by hand.
        var worker = app.Services.GetServices<IHostedService>().OfType<DrainWorker>().Single();
        await worker.StartAsync(CancellationToken.None);
        try
        {
            Assert.True(await EventuallyAsync(async () => (await store.GetStatisticsAsync("drain-q")) is { Completed: 3, Failed: 1, Pending: 0, Processing: 0 }));
        }
        finally
        {
            await worker.StopAsync(CancellationToken.None);
        }
        // Seen holds entries from other tests, so only alpha's names are taken and ordered before
        // comparing.
        Assert.Equal(["d1", "d2", "d3"], JobProcessor.Seen.Where(s => s.Tenant == "id-a").Select(s => s.Name).Order());
    }

    [Fact(Timeout = 30000)]
    public async Task A_worker_that_overrides_its_queue_id_drains_that_queue()
    {
        var app = await AppAsync();
        var store = await StoreAsync();
        await store.EnqueueItemsAsync([new Job { Name = "n1" }, new Job { Name = "n2" }], NamedQueueWorker.Queue, "root");

        // Built from the container rather than registered, so only this test runs it.
        var worker = ActivatorUtilities.CreateInstance<NamedQueueWorker>(app.Services);
        await worker.StartAsync(CancellationToken.None);
        try
        {
            Assert.True(await EventuallyAsync(async () => (await store.GetStatisticsAsync(NamedQueueWorker.Queue)) is { Completed: 2, Pending: 0 }));
        }
        finally
        {
            await worker.StopAsync(CancellationToken.None);
        }
    }

    [Fact(Timeout = 30000)]
    public async Task A_cancel_in_one_tenant_leaves_another_tenants_running_item_of_the_same_queue_to_complete()
    {
        // A separate host disposed at the end, so the held jobs and this worker stay off the
        // shared host.
        await using var app = await StartAsync(withRedis: true);
        // North and South are different tenants that both use the queue id "drain-q".
        ICommonQueueStore Store(ApplicationTenantInfo tenant) => app.Services.CreateTenantAsyncScope(tenant).ServiceProvider.GetRequiredService<ICommonQueueStore>();
        var (north, south) = (Store(North), Store(South));
        await north.EnqueueItemAsync(new Job { Name = "hold" }, "drain-q", "root");
        await south.EnqueueItemAsync(new Job { Name = "hold" }, "drain-q", "root");

        var worker = app.Services.GetServices<IHostedService>().OfType<DrainWorker>().Single();
        await worker.StartAsync(CancellationToken.None);
        try
        {
            // Two waits, one per held job, show that both tenants' items are running; each gives
            // up after ten seconds, and the second wait runs only if the first succeeds.
            Assert.True(await JobProcessor.Holding.WaitAsync(10000) && await JobProcessor.Holding.WaitAsync(10000));
            // Cancels only south's "drain-q"; the expected count of 1 is south's single running
            // item.
            Assert.Equal(1, await south.CancelByQueueIdAsync(["drain-q"]));
            // Once south's token fires, the processor records "hold canceled" under south's id.
            Assert.True(await EventuallyAsync(() => Task.FromResult(JobProcessor.Seen.Contains((South.Id, "hold canceled")))));
            // Frees north's held job, which must then complete although south's item in the same
            // queue was canceled.
            JobProcessor.Release.SetResult();
            Assert.True(await EventuallyAsync(async () => (await north.GetStatisticsAsync("drain-q")) is { Completed: 1, Failed: 0, Processing: 0 }));
        }
        finally
        {
            await worker.StopAsync(CancellationToken.None);
        }
        // Checked after the worker stops: south's item ended Canceled and nothing of it completed.
        Assert.True(await south.GetStatisticsAsync("drain-q") is { Canceled: 1, Completed: 0 });
    }

    [Fact(Timeout = 30000)]
    public async Task Process_cancellation_cancels_in_process_without_redis_and_across_providers_through_redis()
    {
        // Without Redis, the cancellation below has to be delivered within this process.
        await using var local = await StartAsync(withRedis: false);
        var id = NewId();
        // Two separate token objects share one id: the token is created first, then cancelling by
        // that id reaches it.
        var localToken = new DistributedProcessCancellationToken(id).GetOrCreateProcessCancellation(local.Services).Token;
        await new DistributedProcessCancellationToken(id).CancelDistributedProcessAsync(local.Services);
        Assert.True(localToken.IsCancellationRequested);

        // A second Redis-backed host; its tokens are canceled through the shared host, so the
        // signal has to pass between the two providers.
        await using var other = await StartAsync(withRedis: true);
        var shared = await AppAsync();
        var (now, later) = (NewId(), NewId());
        var otherToken = new DistributedProcessCancellationToken(now).GetOrCreateProcessCancellation(other.Services).Token;
        var laterToken = new DistributedProcessCancellationToken(later).GetOrCreateProcessCancellation(other.Services).Token;

        await new DistributedProcessCancellationToken(now).CancelDistributedProcessAsync(shared.Services);
        // This cancel also passes a TimeSpan of 300 ms; the test only expects this token to be
        // canceled eventually as well.
        await new DistributedProcessCancellationToken(later, TimeSpan.FromMilliseconds(300)).CancelDistributedProcessAsync(shared.Services);
        // Polled, because the cancellation arrives asynchronously from the other host.
        Assert.True(await EventuallyAsync(() => Task.FromResult(otherToken.IsCancellationRequested)));
        Assert.True(await EventuallyAsync(() => Task.FromResult(laterToken.IsCancellationRequested)));
    }

    [Fact(Timeout = 30000)]
    public async Task Inbox_store_enqueues_into_its_own_collection()
    {
        var app = await AppAsync();
        await using var scope = app.Services.CreateTenantAsyncScope(Alpha);
        var inbox = scope.ServiceProvider.GetRequiredService<IEventBusInboxCommonQueueStore>();
        var q = NewId();
        await inbox.EnqueueItemAsync(new IntegrationEventQueueItemPayloadEnvelope { IsInbox = true, EventName = "orders", Message = "{}" }, q, "root");

        // Read straight from Mongo under the inbox collection name expected for tenant alpha;
        // SingleAsync fails if the queue id matches zero documents or more than one.
        var stored = await Collection("ie_inbox_queue_orders_web_production_id_a").Find(new BsonDocument("QueueId", q)).SingleAsync();
        Assert.Equal(IntegrationEventQueueItemPayloadEnvelope.PAYLOAD_TYPE_NAME, stored["PayloadTypeName"].AsString);
        // Zero in the common store shows the item went only into the inbox collection.
        Assert.Equal(0, (await scope.ServiceProvider.GetRequiredService<ICommonQueueStore>().GetStatisticsAsync(q)).Total);
        var item = await inbox.ClaimNextAsync(q, "w", TimeSpan.FromMinutes(1));
        // The registry turns the stored type name and serialized payload back into the envelope.
        var payload = (IntegrationEventQueueItemPayloadEnvelope)app.Services.GetRequiredService<CommonQueuePayloadTypeRegistry>().Deserialize(item!.PayloadTypeName, item.Payload);
        Assert.Equal(("orders", true), (payload.EventName, payload.IsInbox));
    }

    [Fact(Timeout = 30000)]
    public async Task Queue_store_is_enabled_only_with_a_configured_connection_string()
    {
        await using var scope = (await AppAsync()).Services.CreateTenantAsyncScope(Alpha);
        Assert.True(scope.ServiceProvider.IsCommonQueueStoreEnabled());
        // A provider whose NoSql settings leave everything unset is expected to report the store
        // as disabled.
        Assert.False(new ServiceCollection().Configure<ObroLixNoSqlSettings>(_ => { }).BuildServiceProvider().IsCommonQueueStoreEnabled());
    }

    [Fact]
    public void Event_topic_key_is_the_event_name_with_the_service_filled_in_else_the_type_name()
    {
        // Only Name is needed to fill in the service part of the key.
        var options = new AppOptions { Name = "svc" };
        Assert.Equal("svc.orders-created", new OrdersCreated().GetEventTopicKey(options));
        // Called on the Type rather than on an instance, so both forms are exercised.
        Assert.Equal(nameof(PlainEvent), typeof(PlainEvent).GetEventTopicKey(options));
    }
}
