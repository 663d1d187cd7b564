/*
 * Builds the shared test web host for the queue tests and supplies the test payload, its processor
 * and a queue worker. Job is the payload every test enqueues, and JobProcessor handles it while
 * recording into static fields that tests read and signal across threads. StartAsync sets three
 * tenants, the Mongo database, optional Redis and the DrainWorker limits in memory, registers the
 * queue services, then calls UseCustomCommonQueueAsync on the built app. AppAsync hands every
 * caller one lazily started host, while StartAsync can also be called directly for a separate
 * host, for example one without Redis.
 */
using System.Collections.Concurrent;
using BuildingBlocks.CommonQueueStores;
using BuildingBlocks.CommonQueueStores.Models;
using BuildingBlocks.Core;
using BuildingBlocks.EventBus;
using BuildingBlocks.EventBus.QueueStores;
using BuildingBlocks.LordezoTenants;
using BuildingBlocks.LordezoTenants.Models;
using BuildingBlocks.NoSql.Services;
using BuildingBlocks.ServiceContracts.CommonQueueStores.Payload;
using BuildingBlocks.Web;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MongoDB.Bson;
using MongoDB.Driver;

namespace BuildingBlocks.Tests.Queue;

/// <summary>
/// The name "test-job" is the PayloadTypeName the store tests expect on every enqueued item.
/// </summary>
[CommonQueueItemPayload("test-job")]
public class Job : IHasCommonQueueItemAttemptProperties
{
    public string Name { get; set; } = "";
    /// <summary>
    /// Defaults to a fresh Guid, so a round trip through the store can be checked for identity.
    /// </summary>
    public Guid Ref { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Builds a new dictionary on each call, holding the job name under the key "Job".
    /// </summary>
    public Dictionary<string, object> GetAttemptProperties() => new() { ["Job"] = Name };
}

/// <summary>
/// Processes Job payloads, recording the tenant it ran in; a job named "bad" throws, one named
/// "hold" counts itself in Holding and waits for Release or its token, recording a cancel.
/// </summary>
public class JobProcessor : ICommonQueueItemProcessor
{
    /// <summary>
    /// Static, so entries from every host and test in the process pile up here; tests filter by
    /// tenant id and name instead of expecting it empty.
    /// </summary>
    public static readonly ConcurrentQueue<(string? Tenant, string Name)> Seen = new();
    /// <summary>
    /// Starts at zero; each held job adds one count, so a test waits once per held job to know all
    /// of them are running.
    /// </summary>
    public static readonly SemaphoreSlim Holding = new(0);
    /// <summary>
    /// One completion frees every held job at once; RunContinuationsAsynchronously keeps the
    /// waiting processors from running inline on the thread that calls SetResult.
    /// </summary>
    public static readonly TaskCompletionSource Release = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Accepts a payload only when its runtime type is Job, whatever the queue or tenant.
    /// </summary>
    public bool CanProcess<T>(string queueId, IContextService ctx, CommonQueueItem queueItem, T payload) => payload is Job;

    public Task<CommonQueueItemProcessorResponse> ProcessAsync<T>(string queueId, string workerId, IContextService ctx,
        CommonQueueItem queueItem, T payload, CancellationToken cancellationToken)
    {
        // The cast goes through object because a generic T cannot be cast to Job directly.
        var job = (Job)(object)payload!;
        // Throws synchronously instead of returning a faulted task; the drain test expects this
        // item to be counted as Failed.
        if (job.Name == "bad")
            throw new InvalidOperationException("bad job");
        if (job.Name == "hold")
            return HoldAsync(ctx, job, queueItem, cancellationToken);
        // Records the current tenant's id, which shows the item ran inside its own tenant's scope.
        Seen.Enqueue((ctx.GetCurrentTenant().Id, job.Name));
        return Task.FromResult(new CommonQueueItemProcessorResponse { Payload = job, Item = queueItem });
    }

    private static async Task<CommonQueueItemProcessorResponse> HoldAsync(IContextService ctx, Job job, CommonQueueItem queueItem, CancellationToken cancellationToken)
    {
        // Signals before waiting, so the test knows the job is running before it cancels or
        // releases it.
        Holding.Release();
        try
        {
            // WaitAsync ends with OperationCanceledException if the token fires first, which is
            // how a queue cancellation reaches a held job.
            await Release.Task.WaitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            Seen.Enqueue((ctx.GetCurrentTenant().Id, "hold canceled"));
            // Rethrows after recording, so the cancellation keeps propagating instead of producing
            // a response.
            throw;
        }
        Seen.Enqueue((ctx.GetCurrentTenant().Id, job.Name));
        return new CommonQueueItemProcessorResponse { Payload = job, Item = queueItem };
    }
}

/// <summary>
/// Works the queue "drain-q" in each tenant, reading its settings from the "DrainWorker" section
/// set in StartAsync.
/// </summary>
public class DrainWorker(IServiceScopeFactory factory, ILogger<DrainWorker> logger, IOptionsMonitor<CommonQueueWorkerSettings<DrainWorker>> options)
    : AbstractCommonQueueWorkerTenantsBackgroundService<DrainWorker>(factory, logger, options, "drain-q");

/// <summary>
/// A web host as a user writes it: app options, three tenants (alpha, north, south) in the app-settings catalogue,
/// the NoSql settings on a database of its own, Redis, AddCustomCommonQueue, a queue worker, the inbox
/// store; then UseCustomCommonQueueAsync with the assemblies holding the payload classes.
/// </summary>
internal static class QueueHost
{
    /// <summary>
    /// Taken from BB_TEST_MONGO when set, otherwise a local default.
    /// </summary>
    public static readonly string Mongo = Environment.GetEnvironmentVariable("BB_TEST_MONGO") ?? "mongodb://127.0.0.1:27017";
    /// <summary>
    /// A new database name per test process, so data left by earlier runs is not seen.
    /// </summary>
    public static readonly string Database = $"bb_queue_{Guid.NewGuid():N}";
    public static readonly ApplicationTenantInfo Alpha = new() { Id = "id-a", Identifier = "alpha" };
    public static readonly ApplicationTenantInfo North = new() { Id = "id-n", Identifier = "north" };
    public static readonly ApplicationTenantInfo South = new() { Id = "id-s", Identifier = "south" };

    /// <summary>
    /// The first AppAsync caller starts the host and every later caller awaits the same task, so
    /// the shared host starts once per process.
    /// </summary>
    private static readonly Lazy<Task<WebApplication>> Shared = new(() => StartAsync(withRedis: true));

    public static Task<WebApplication> AppAsync() => Shared.Value;

    public static async Task<WebApplication> StartAsync(bool withRedis)
    {
        var builder = WebApplication.CreateSlimBuilder();
        // Tenant entries 0 to 2 list alpha, north and south; a null Redis connection string leaves
        // Redis unset for the host built with withRedis false.
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["AppOptions:Name"] = "svc",
            ["DevListOfApplicationTenantInfo:0:Id"] = Alpha.Id,
            ["DevListOfApplicationTenantInfo:0:Identifier"] = Alpha.Identifier,
            ["DevListOfApplicationTenantInfo:1:Id"] = North.Id,
            ["DevListOfApplicationTenantInfo:1:Identifier"] = North.Identifier,
            ["DevListOfApplicationTenantInfo:2:Id"] = South.Id,
            ["DevListOfApplicationTenantInfo:2:Identifier"] = South.Identifier,
            ["ConnectionStrings:Redis"] = withRedis ? Environment.GetEnvironmentVariable("BB_TEST_REDIS") ?? "127.0.0.1:6379" : null,
            ["DrainWorker:StartDelayFromMilliseconds"] = "0",
            ["DrainWorker:MaxParallelism"] = "3",
            ["DrainWorker:QueueMaxConcurrentTasksPerTenant"] = "2",
            ["DrainWorker:QueueMaxClaimItemsPerTenant"] = "2",
            ["EventBusQueueStoreOptions:UseIsolatedInboxStore"] = "true",
            ["RabbitMQOptions:QueueName"] = "v3_orders_web",
        });
        var services = builder.Services;
        services.AddValidateOptions<AppOptions>();
        services.AddSingleton<ILordezoTenantsService, LordezoTenantsAppSettingsStore>();
        services.AddCustomMultiTenantWithoutAuth(builder.Configuration, builder.Environment);
        // The tuple assignment sets connection string and database name on the same options
        // object.
        services.Configure<ObroLixNoSqlSettings>(o => (o.ConnectionString, o.DatabaseName) = (Mongo, Database));
        services.AddCustomCommonQueue();
        services.AddHostedQueueWorkerService<DrainWorker>(builder.Configuration, "DrainWorker");
        services.AddTransient<ICommonQueueItemProcessor, JobProcessor>();
        services.Configure<EventBusQueueStoreOptions>(builder.Configuration.GetSection("EventBusQueueStoreOptions"));
        services.Configure<BuildingBlocks.MSEventBusRabbitMQ.RabbitMQOptions>(builder.Configuration.GetSection("RabbitMQOptions"));
        services.AddScoped<IEventBusInboxCommonQueueStore, EventBusInboxMongoCommonQueueStore>();

        var app = builder.Build();
        // Runs after Build on the built app; the two assemblies declare Job and the integration
        // event envelope, and the store tests expect both payload types to resolve by name.
        await app.UseCustomCommonQueueAsync(false, typeof(Job).Assembly, typeof(IntegrationEventQueueItemPayloadEnvelope).Assembly);
        return app;
    }

    /// <summary>
    /// A store in a scope of the given tenant (alpha by default), as user bob with correlation id "corr-1".
    /// </summary>
    public static async Task<ICommonQueueStore> StoreAsync(ApplicationTenantInfo? tenant = null)
        => (await AppAsync()).Services.CreateTenantAsyncScope(tenant ?? Alpha, "corr-1", userName: "bob", userId: "u-1")
            .ServiceProvider.GetRequiredService<ICommonQueueStore>();

    /// <summary>
    /// Opens a new MongoClient on each call and reads the test database directly, bypassing the
    /// store.
    /// </summary>
    public static IMongoCollection<BsonDocument> Collection(string name)
        => new MongoClient(Mongo).GetDatabase(Database).GetCollection<BsonDocument>(name);

    /// <summary>
    /// Thirty-two hex digits without dashes; tests use it for queue and root ids so items on the
    /// shared host stay apart.
    /// </summary>
    public static string NewId() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// Waits, bounded, until the condition holds.
    /// </summary>
    public static async Task<bool> EventuallyAsync(Func<Task<bool>> condition)
    {
        // Polls up to 100 times, 50 ms apart, about five seconds plus the time the checks take;
        // the final check decides, so false means the deadline passed.
        for (var i = 0; i < 100 && !await condition(); i++)
            await Task.Delay(50);
        return await condition();
    }
}
