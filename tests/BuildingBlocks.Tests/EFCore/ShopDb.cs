/*
 * Supplies the model, migration, seeder, command handler and event plumbing that the EF Core tests
 * run against. ShopDb collects raised domain events in an in-memory list until the library
 * dequeues or clears them, and it takes the current tenant from the scoped provider.
 * AddItemHandler adds an item and raises ItemAdded, and it can re-enter the MediatR pipeline with
 * a failing inner command; RecordingDispatcher keeps whatever events get dispatched. EfCoreFixture
 * builds host-like configuration and services, and its UseSqlite swaps the context's database for
 * one SQLite file per tenant while keeping the interceptors the library configured.
 */
using System.Net;
using BuildingBlocks.Abstractions.Events;
using BuildingBlocks.Abstractions.Persistence;
using BuildingBlocks.Core.Attributes;
using BuildingBlocks.Core.Event;
using BuildingBlocks.Core.Model;
using BuildingBlocks.EFCore;
using BuildingBlocks.Exceptions;
using BuildingBlocks.LordezoTenants;
using BuildingBlocks.LordezoTenants.Models;
using BuildingBlocks.Web;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace BuildingBlocks.Tests.EFCore;

/// <summary>
/// IAudit exposes the CreatedAt/CreatedBy/LastModified columns for the library to fill; the tests
/// read CreatedBy back as the user of the sending scope.
/// </summary>
public class Item : Aggregate<int>, IAudit
{
    [QuerySearchable("contains")] public string Name { get; set; } = "";
    public string Code { get; set; } = "";
    public double? Val { get; set; }
    public int? Qty { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime? LastModified { get; set; }
    public string? LastModifiedBy { get; set; }
}

public record ItemAdded(string Name) : IDomainEvent;

/// <summary>
/// Raise appends to _events, and the list stays filled until DequeueUncommittedDomainEvents or
/// MarkUncommittedDomainEventAsCommitted clears it.
/// </summary>
public class ShopDb : DbContext, IDbContext, IDbFacadeResolver, IDomainEventContext, IDbContextHasEfCoreCustomModelCacheKey
{
    private readonly List<IDomainEvent> _events = [];
    private readonly ICurrentTenantAndUserProvider _current;
    /// <summary>
    /// The public constructor takes the typed options that DI resolves and forwards them to the
    /// protected one. The protected constructor accepts the untyped base, so TenantSchemaDb can
    /// pass its own DbContextOptions&lt;TenantSchemaDb&gt;.
    /// </summary>
    public ShopDb(DbContextOptions<ShopDb> options, ICurrentTenantAndUserProvider current) : this((DbContextOptions)options, current) { }
    protected ShopDb(DbContextOptions options, ICurrentTenantAndUserProvider current) : base(options) => _current = current;
    public DbSet<Item> Items => Set<Item>();
    public void Raise(IDomainEvent e) => _events.Add(e);
    public string GetCurrentTenantId() => _current.GetCurrentTenantId();
    /// <summary>
    /// Subclasses whose model differs per instance override this, so the model cache can tell their
    /// models apart.
    /// </summary>
    public virtual string EfCoreCustomModelCacheKey() => "";
    /// <summary>
    /// The spread copies the list, so later Raise or Clear calls do not change a snapshot that was
    /// already handed out.
    /// </summary>
    public IReadOnlyList<IDomainEvent> GetAllUncommittedEvents() => [.. _events];
    /// <summary>
    /// Takes a snapshot and then clears the list, so each event is handed out once and a second
    /// call returns an empty list.
    /// </summary>
    public IReadOnlyList<IDomainEvent> DequeueUncommittedDomainEvents() { var all = GetAllUncommittedEvents(); _events.Clear(); return all; }
    public void MarkUncommittedDomainEventAsCommitted() => _events.Clear();
}

// Schema per tenant: the tenant id names the schema, and the model cache is keyed by it.
public class TenantSchemaDb(DbContextOptions<TenantSchemaDb> options, ICurrentTenantAndUserProvider current)
    : ShopDb(options, current), IDbContextHasSchema
{
    public string CurrentDefaultSchema => GetCurrentTenantId();
    public override string EfCoreCustomModelCacheKey() => CurrentDefaultSchema;
    /// <summary>
    /// OnModelCreating runs once per model cache key, so the per-tenant schema only takes effect
    /// because the cache key override above differs per tenant.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder) => modelBuilder.HasDefaultSchema(CurrentDefaultSchema);
}

/// <summary>
/// The DbContext attribute binds this migration to ShopDb. The Migration id is the value the tests
/// expect to find in __EFMigrationsHistory.
/// </summary>
[DbContext(typeof(ShopDb))]
[Migration("20260101000000_Init")]
public class Init : Migration
{
    /// <summary>
    /// Autoincrement lets SQLite assign Ids in insert order, so ORDER BY Id returns Alpha, Beta,
    /// Gamma as they were seeded.
    /// </summary>
    protected override void Up(MigrationBuilder b) => b.CreateTable("Items", t => new
    {
        Id = t.Column<int>(nullable: false).Annotation("Sqlite:Autoincrement", true),
        Name = t.Column<string>(nullable: false), Code = t.Column<string>(nullable: false),
        Val = t.Column<double>(nullable: true), Qty = t.Column<int>(nullable: true),
        CreatedAt = t.Column<DateTime>(nullable: false), CreatedBy = t.Column<string>(nullable: true),
        LastModified = t.Column<DateTime>(nullable: true), LastModifiedBy = t.Column<string>(nullable: true),
    }, constraints: t => t.PrimaryKey("PK_Items", x => x.Id));
}

public class ItemsSeeder(ShopDb db) : IDataSeeder
{
    public int Order => 1;
    public async Task SeedAllAsync(CancellationToken cancellationToken)
    {
        // If any item already exists, the seeder leaves the database untouched, so running
        // migrate-and-seed again does not duplicate the three items.
        if (await db.Items.AnyAsync(cancellationToken)) return;
        db.Items.AddRange(EfCoreFixture.Seed());
        await db.SaveChangesAsync(cancellationToken);
    }
}

/// <summary>
/// Fail and Nested default to false, so a plain AddItem("Delta") simply succeeds.
/// </summary>
public record AddItem(string Name, bool Fail = false, bool Nested = false) : IRequest<int>;

public class AddItemHandler(ShopDb db, ISender sender) : IRequestHandler<AddItem, int>
{
    public async Task<int> Handle(AddItem request, CancellationToken cancellationToken)
    {
        db.Items.Add(new Item { Name = request.Name, Code = request.Name });
        db.Raise(new ItemAdded(request.Name));
        // The inner command goes back through ISender, so it passes through the same pipeline
        // behaviours while the outer handler is still in progress. Its Fail flag makes it throw
        // before the outer handler returns.
        if (request.Nested) await sender.Send(new AddItem(request.Name + "-inner", Fail: true), cancellationToken);
        // The throw comes after Add and Raise, which leaves a tracked item and a pending event
        // behind; the rollback test checks that neither reaches the database.
        if (request.Fail) throw new CustomException("boom", HttpStatusCode.Conflict, 7);
        return 1;
    }
}

public class RecordingDispatcher : IEventDispatcher
{
    public List<IDomainEvent> Sent { get; } = [];
    /// <summary>
    /// Appends rather than replacing, so repeated dispatches add up in Sent; requestType is not
    /// used.
    /// </summary>
    public Task SendAsync(IReadOnlyList<IDomainEvent> events, Type requestType, CancellationToken cancellationToken)
    {
        Sent.AddRange(events);
        return Task.CompletedTask;
    }
}

public static class EfCoreFixture
{
    /// <summary>
    /// Builds new instances on each call, because EF tracks entity objects and one shared array
    /// could not be added to several tenants' contexts.
    /// </summary>
    public static Item[] Seed() =>
    [
        new() { Name = "Alpha", Code = "A1", Val = 1, Qty = 1 },
        new() { Name = "Beta", Code = "B2", Val = 2, Qty = 2 },
        new() { Name = "Gamma", Code = "C3", Val = 3, Qty = 3 },
    ];

    /// <summary>
    /// Id, Identifier and Name all get the same string, so Tenant("tx") writes to and is read back
    /// from tx.db.
    /// </summary>
    public static ApplicationTenantInfo Tenant(string id) => new() { Id = id, Identifier = id, Name = id };

    public static Dictionary<string, string?> Settings() => new()
    {
        ["ConnectionStrings:Redis"] = Environment.GetEnvironmentVariable("BB_TEST_REDIS") ?? "127.0.0.1:6379",
        ["AppOptions:Name"] = "orders",
        ["ServiceDbOptions:ConnectionString"] = "Server=127.0.0.1,1;Database=shop___SANEDTENANTSERVICE__;User Id=sa;Password=x;TrustServerCertificate=true",
        ["ServiceDbOptions:ThrowIfError"] = "true",
        ["DevListOfApplicationTenantInfo:0:id"] = "t1", ["DevListOfApplicationTenantInfo:0:identifier"] = "t1",
        ["DevListOfApplicationTenantInfo:1:id"] = "t2", ["DevListOfApplicationTenantInfo:1:identifier"] = "t2",
    };

    /// <summary>
    /// What a host gives the library: configuration (two tenants), AppOptions, the tenant catalogue
    /// and the current tenant and user.
    /// </summary>
    public static IServiceCollection Services(params (string Key, string? Value)[] settings)
    {
        // Caller settings are concatenated after the defaults into a single in-memory source.
        var config = new ConfigurationBuilder().AddInMemoryCollection(Settings().Concat(settings.Select(s => KeyValuePair.Create(s.Key, s.Value)))).Build();
        return new ServiceCollection().AddLogging().AddSingleton<IConfiguration>(config)
            .AddValidateOptions<AppOptions>()
            .AddSingleton<ILordezoTenantsService, LordezoTenantsAppSettingsStore>()
            .AddScoped<ICurrentTenantAndUserProvider, CurrentTenantAndUserProvider>();
    }

    /// <summary>
    /// Keeps what AddCustomDbContext registered but gives the context SQLite in place of SQL Server,
    /// with the library's interceptors; one database file per tenant.
    /// </summary>
    public static IServiceCollection UseSqlite<TContext>(this IServiceCollection services, string dir) where TContext : DbContext
    {
        // Captures the options configurations that AddCustomDbContext registered, then removes
        // them so they no longer shape the real options.
        var library = services.Where(d => d.ServiceType == typeof(IDbContextOptionsConfiguration<TContext>)).ToList();
        library.ForEach(d => services.Remove(d));
        return services.ConfigureDbContext<TContext>((sp, o) =>
        {
            // The captured configurations run against a throwaway builder only so their
            // interceptors can be collected. Whatever database provider they select is thrown away
            // along with the probe.
            var probe = new DbContextOptionsBuilder<TContext>();
            foreach (var d in library)
                ((IDbContextOptionsConfiguration<TContext>)(d.ImplementationInstance ?? d.ImplementationFactory!(sp))).Configure(sp, probe);
            // The options are built per scope, so the tenant comes from the scope being resolved:
            // a scope for t1 opens t1.db.
            var tenant = sp.GetRequiredService<ICurrentTenantAndUserProvider>().GetCurrentTenantId();
            o.UseSqlite($"Filename={Path.Combine(dir, tenant + ".db")}")
                .AddInterceptors(probe.Options.FindExtension<CoreOptionsExtension>()!.Interceptors!);
        }, ServiceLifetime.Scoped);
    }
}
