using BuildingBlocks.Abstractions.Events;
using BuildingBlocks.Abstractions.Persistence;
using BuildingBlocks.CommonLinq.V1.CommonLinqQueryPipeline;
using BuildingBlocks.Core.Event;
using BuildingBlocks.EFCore;
using BuildingBlocks.LordezoTenants;
using BuildingBlocks.NoSql.ElasticSearch;
using BuildingBlocks.Security;
using BuildingBlocks.Web;
using Mapster;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.Extensions.DependencyInjection.Extensions;

var builder = WebApplication.CreateBuilder(args);

// Tenants come from the tenants-store service; each request's tenant from its TenantId header.
builder.Services.AddValidateOptions<AppOptions>();
builder.Services.AddCustomTenantsStoreGrpcClient(configureClient: (_, o) => o.Address = new Uri(builder.Configuration["TenantsStore:Address"]!));
builder.Services.AddCustomMultiTenant(builder.Configuration, builder.Environment);

// AddCustomDbContext configures SQL Server; its other registrations stay and the context gets SQLite,
// one database per tenant (the tenant's connection string). Its hosted service migrates and seeds every tenant.
builder.Services.AddCustomDbContext<ExampleDb>()
    .RemoveAll<IDbContextOptionsConfiguration<ExampleDb>>()
    .ConfigureDbContext<ExampleDb>((sp, o) => o.UseSqlite(sp.GetRequiredService<ICurrentTenantAndUserProvider>().GetCurrentApplicationTenantInfo()!.ConnectionString));
builder.Services.AddCustomDataSeeders(typeof(ExampleDb).Assembly);

builder.Services.AddMediatR(c => c.RegisterServicesFromAssemblyContaining<ExampleDb>());
builder.Services.AddMapster();
builder.Services.AddGrpc();
builder.Services.AddCommonLinqQueryPipeline();
builder.Services.AddCustomBBCommonDQuery([typeof(ExampleDb).Assembly]);
builder.Services.AddCustomElasticSearch(builder.Configuration);
builder.AddCustomSecurityServices();

var app = builder.Build();
app.UseCustomMultiTenant();
app.UseCustomBBCommonDQuery([typeof(ExampleDb).Assembly]);

await app.RunAsync();

internal class ExampleDb(DbContextOptions<ExampleDb> options, ICurrentTenantAndUserProvider current)
    : DbContext(options), IDbContext, IDbFacadeResolver, IDomainEventContext, IDbContextHasEfCoreCustomModelCacheKey
{
    public DbSet<Product> Products => Set<Product>();
    public string GetCurrentTenantId() => current.GetCurrentTenantId();
    public string EfCoreCustomModelCacheKey() => "";
    public IReadOnlyList<IDomainEvent> GetAllUncommittedEvents() => [];
    public IReadOnlyList<IDomainEvent> DequeueUncommittedDomainEvents() => [];
    public void MarkUncommittedDomainEventAsCommitted() { }
}

[DbContext(typeof(ExampleDb))]
[Migration("20260101000000_Products")]
internal class ProductsMigration : Migration
{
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
        if (await db.Products.AnyAsync(cancellationToken)) return;
        db.Products.AddRange(Enumerable.Range(1, 3).Select(i => new Product { Name = $"{current.GetCurrentTenantIdentifier()}-{i}", Price = i * 10 }));
        await db.SaveChangesAsync(cancellationToken);
    }
}
