/*
 * Builds and runs a multi-tenant web app. Tenants come from a remote store, and each tenant gets
 * its own SQLite database of Product rows, created by ProductsMigration and filled by
 * ProductsSeeder. A MongoDB-backed queue is drained by GreetingsQueueWorker. Before the host runs,
 * one Greeting is enqueued in tenant alpha's scope; the worker later claims it and passes it to
 * GreetingProcessor, which logs it. Services are all registered before Build, and middleware and
 * queue setup happen after it.
 */
using BuildingBlocks.Abstractions.Events;
using BuildingBlocks.Abstractions.Persistence;
using BuildingBlocks.CommonLinq.V1.CommonLinqQueryPipeline;
using BuildingBlocks.CommonQueueStores;
using BuildingBlocks.CommonQueueStores.Models;
using BuildingBlocks.Core;
using BuildingBlocks.Core.Event;
using BuildingBlocks.EFCore;
using BuildingBlocks.LordezoTenants;
using BuildingBlocks.NoSql.ElasticSearch;
using BuildingBlocks.NoSql.Services;
using BuildingBlocks.Security;
using BuildingBlocks.ServiceContracts.CommonQueueStores.Payload;
using BuildingBlocks.Web;
using Mapster;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;

var builder = WebApplication.CreateBuilder(args);

// Tenants come from the tenants-store service; each request's tenant from its TenantId header.
builder.Services.AddValidateOptions<AppOptions>();
// TenantsStore:Address must be configured, because a missing value reaches the Uri constructor as
// null, which throws when the client is configured.
builder.Services.AddCustomTenantsStoreGrpcClient(configureClient: (_, o) => o.Address = new Uri(builder.Configuration["TenantsStore:Address"]!));
builder.Services.AddCustomMultiTenant(builder.Configuration, builder.Environment);

// AddCustomDbContext configures SQL Server; its other registrations stay and the context gets SQLite,
// one database per tenant (the tenant's connection string). Its hosted service migrates and seeds every tenant.
builder.Services.AddCustomDbContext<ExampleDb>()
    .RemoveAll<IDbContextOptionsConfiguration<ExampleDb>>()
    .ConfigureDbContext<ExampleDb>((sp, o) => o.UseSqlite(sp.GetRequiredService<ICurrentTenantAndUserProvider>().GetCurrentApplicationTenantInfo()!.ConnectionString));
// Scans the assembly for data seeders, which finds ProductsSeeder.
builder.Services.AddCustomDataSeeders(typeof(ExampleDb).Assembly);

builder.Services.AddMediatR(c => c.RegisterServicesFromAssemblyContaining<ExampleDb>());
builder.Services.AddMapster();
builder.Services.AddGrpc();
builder.Services.AddCommonLinqQueryPipeline();
builder.Services.AddCustomBBCommonDQuery([typeof(ExampleDb).Assembly]);

// The work queue on MongoDB (a collection per tenant), one worker draining the "greetings" queue of every tenant.
builder.Services.Configure<ObroLixNoSqlSettings>(builder.Configuration.GetSection(nameof(ObroLixNoSqlSettings)));
builder.Services.AddCustomCommonQueue();
// The settings bound here reach the worker as the IOptionsMonitor of CommonQueueWorkerSettings
// that its constructor takes.
builder.Services.AddHostedQueueWorkerService<GreetingsQueueWorker>(builder.Configuration, nameof(GreetingsQueueWorker));
// The worker hands each claimed item to every registered processor whose CanProcess returns true,
// and fails the item when none does.
builder.Services.AddTransient<ICommonQueueItemProcessor, GreetingProcessor>();

builder.Services.AddCustomElasticSearch(builder.Configuration);
builder.AddCustomSecurityServices();

var app = builder.Build();
app.UseCustomMultiTenant();
app.UseCustomBBCommonDQuery([typeof(ExampleDb).Assembly]);
// Passes the assembly holding Greeting, so its CommonQueueItemPayload name can be resolved back to
// the class when items are read.
await app.UseCustomCommonQueueAsync(false, typeof(Greeting).Assembly);

// One item for tenant alpha, processed by the worker once it runs.
var alpha = await app.Services.GetRequiredService<ILordezoTenantsService>().TryGetByIdentifierAsync("alpha");
// The scope carries alpha as the current tenant, so the enqueue lands in that tenant's queue,
// where the item stays Pending until a worker claims it.
await using (var scope = app.Services.CreateTenantAsyncScope(alpha!))
    await scope.ServiceProvider.GetRequiredService<ICommonQueueStore>().EnqueueItemAsync(new Greeting { Text = "hello from the example" }, "greetings", "example");

// Hosted services, including migration, seeding and the queue worker, start here, and the call
// returns only at shutdown.
await app.RunAsync();

/// <summary>
/// EF Core context for one tenant's database; its options come from the ConfigureDbContext call
/// above, so each scope connects with its current tenant's connection string.
/// </summary>
internal class ExampleDb(DbContextOptions<ExampleDb> options, ICurrentTenantAndUserProvider current)
    : DbContext(options), IDbContext, IDbFacadeResolver, IDomainEventContext, IDbContextHasEfCoreCustomModelCacheKey
{
    public DbSet<Product> Products => Set<Product>();
    public string GetCurrentTenantId() => current.GetCurrentTenantId();
    /// <summary>
    /// Returns the same empty key for every tenant.
    /// </summary>
    public string EfCoreCustomModelCacheKey() => "";
    /// <summary>
    /// It tracks no domain events: both lists are always empty, and marking events committed does
    /// nothing.
    /// </summary>
    public IReadOnlyList<IDomainEvent> GetAllUncommittedEvents() => [];
    public IReadOnlyList<IDomainEvent> DequeueUncommittedDomainEvents() => [];
    public void MarkUncommittedDomainEventAsCommitted() { }
}

/// <summary>
/// Ties the migration to ExampleDb, so migrating that context applies it.
/// </summary>
[DbContext(typeof(ExampleDb))]
[Migration("20260101000000_Products")]
internal class ProductsMigration : Migration
{
    /// <summary>
    /// Creates the table Product maps to: an auto-incrementing integer primary key plus non-null
    /// Name and Price columns.
    /// </summary>
    protected override void Up(MigrationBuilder b) => b.CreateTable("Products", t => new
    {
        Id = t.Column<int>(nullable: false).Annotation("Sqlite:Autoincrement", true),
        Name = t.Column<string>(nullable: false),
        Price = t.Column<double>(nullable: false),
    }, constraints: t => t.PrimaryKey("PK_Products", x => x.Id));
}

// Three products per tenant, named after it.
internal class ProductsSeeder(ExampleDb db, ICurrentTenantAndUserProvider current) : IDataSeeder
{
    public int Order => 1;

    public async Task SeedAllAsync(CancellationToken cancellationToken)
    {
        // Any existing row means the tenant is already seeded, so restarts do not add the three
        // products again.
        if (await db.Products.AnyAsync(cancellationToken)) return;
        // For tenant identifier alpha this adds alpha-1 at 10, alpha-2 at 20 and alpha-3 at 30; i
        // * 10 is an int widened to the double Price.
        db.Products.AddRange(Enumerable.Range(1, 3).Select(i => new Product { Name = $"{current.GetCurrentTenantIdentifier()}-{i}", Price = i * 10 }));
        await db.SaveChangesAsync(cancellationToken);
    }
}

/// <summary>
/// This name is stored with each item and resolved back to Greeting when the item is read.
/// </summary>
[CommonQueueItemPayload("example-greeting")]
internal class Greeting
{
    public string Text { get; set; } = "";
}

/// <summary>
/// Passes "greetings" as the queue this hosted service drains for each tenant.
/// </summary>
internal class GreetingsQueueWorker(IServiceScopeFactory factory, ILogger<GreetingsQueueWorker> logger, IOptionsMonitor<CommonQueueWorkerSettings<GreetingsQueueWorker>> options)
    : AbstractCommonQueueWorkerTenantsBackgroundService<GreetingsQueueWorker>(factory, logger, options, "greetings");

internal class GreetingProcessor(ILogger<GreetingProcessor> logger) : ICommonQueueItemProcessor
{
    /// <summary>
    /// Accepts only Greeting payloads, whatever the queue, so items with other payloads find no
    /// processor here.
    /// </summary>
    public bool CanProcess<T>(string queueId, IContextService ctx, CommonQueueItem queueItem, T payload) => payload is Greeting;

    public Task<CommonQueueItemProcessorResponse> ProcessAsync<T>(string queueId, string workerId, IContextService ctx,
        CommonQueueItem queueItem, T payload, CancellationToken cancellationToken)
    {
        // The cast does not yield null because the worker calls ProcessAsync only after CanProcess
        // has accepted this same payload.
        logger.LogInformation("Processed item {ItemId} of tenant {Tenant}: {Text}", queueItem.Id, ctx.GetCurrentTenant().Identifier, (payload as Greeting)!.Text);
        // Returning the payload unchanged means the worker's CompleteAsync takes attempt
        // properties from the Greeting it deserialized.
        return Task.FromResult(new CommonQueueItemProcessorResponse { Payload = payload, Item = queueItem });
    }
}
