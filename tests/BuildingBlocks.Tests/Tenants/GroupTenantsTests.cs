/*
 * Tests tenant groups against real per-tenant SQLite databases. The shared host is built once per
 * test instance. Alpha and beta each get an in-memory database that stays alive through an open
 * connection. The DbContext registration chooses its database from the current tenant of the
 * resolving scope, so services resolved in a tenant scope touch only that tenant's data. Tests
 * open tenant scopes through TenantsHost and check group lookups, header-based selection, and
 * transactions that span both tenants.
 */
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.Abstractions.Persistence;
using BuildingBlocks.Exceptions;
using BuildingBlocks.Tenants;
using BuildingBlocks.Web;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BuildingBlocks.Tests.Tenants;

public class GroupTenantsTests : IAsyncLifetime
{
    public class Row
    {
        public int Id { get; set; }
    }

    /// <summary>
    /// Implementing IDbFacadeResolver lets the group-transaction code reach this context's Database
    /// facade.
    /// </summary>
    public class TenantDb(DbContextOptions<TenantDb> options) : DbContext(options), IDbFacadeResolver
    {
        public DbSet<Row> Rows => Set<Row>();
    }

    // Each tenant's database: an in-memory SQLite database named after the run and the tenant, kept open here.
    private readonly string _run = Guid.NewGuid().ToString("N");
    /// <summary>
    /// A shared-cache in-memory SQLite database is dropped when its last connection closes, so
    /// these connections hold each tenant's data between contexts.
    /// </summary>
    private readonly List<SqliteConnection> _keepAlive = [];
    private WebApplication _app = null!;

    /// <summary>
    /// Cache=Shared makes every connection with the same name see one database. The run GUID keeps
    /// names distinct for each test instance.
    /// </summary>
    private string Connection(string tenant) => $"Data Source={_run}-{tenant};Mode=Memory;Cache=Shared";

    /// <summary>
    /// Builds a context outside DI for seeding and counting, so the check does not depend on the
    /// tenant scopes under test.
    /// </summary>
    private TenantDb Db(string tenant) => new(new DbContextOptionsBuilder<TenantDb>().UseSqlite(Connection(tenant)).Options);

    public async Task InitializeAsync()
    {
        var builder = TenantsHost.Builder();
        builder.Services.AddScoped<ICurrentGroupTenants, DefaultCurrentGroupTenants>();
        builder.Services.AddScoped<IGroupTenantsScope, DefaultGroupTenantsScope>();
        // The connection is chosen when the context is resolved. A context resolved in alpha's
        // scope opens "<run>-alpha", for example.
        builder.Services.AddDbContext<TenantDb>((sp, o) => o.UseSqlite(Connection(sp.GetRequiredService<ICurrentTenantAndUserProvider>().GetCurrentTenantIdentifier())));
        // Resolves the same scoped TenantDb instance, so the facade and the context share one
        // connection and transaction.
        builder.Services.AddScoped<IDbFacadeResolver>(sp => sp.GetRequiredService<TenantDb>());
        _app = builder.Build();
        // Only alpha and beta get databases; gamma has none, and no test here writes to it.
        foreach (var tenant in new[] { "alpha", "beta" })
        {
            _keepAlive.Add(new SqliteConnection(Connection(tenant)));
            // The connection is opened before EnsureCreatedAsync, so the schema survives when the
            // seeding context is disposed.
            await _keepAlive[^1].OpenAsync();
            await using var db = Db(tenant);
            await db.Database.EnsureCreatedAsync();
        }
    }

    public async Task DisposeAsync()
    {
        await _app.DisposeAsync();
        _keepAlive.ForEach(c => c.Dispose());
    }

    [Fact(Timeout = 20000)]
    public async Task Current_group_tenants_are_those_sharing_the_current_tenants_group()
    {
        await using var alpha = await _app.Services.TenantScopeAsync("alpha");
        var group = alpha.ServiceProvider.GetRequiredService<ICurrentGroupTenants>();

        // Beta's group is configured as "North" and alpha's as "north", yet both are listed, so
        // the group comparison ignores case.
        Assert.Equal(["alpha", "beta"], (await group.GetAllTenantsAsync()).Select(t => t.Identifier).Order());
        Assert.Equal(["beta"], (await group.GetAllTenantsAsync(new CommonGetAllReqDto { Filters = { ["Identifier"] = new CommonPropFilterItemDto { Value = "beta" } } })).Select(t => t.Identifier));
        // Alpha is the configured group head, and GetTenantAsync looks beta up by its id "id-b".
        Assert.Equal(("north", "alpha", "beta"), (group.GetCurrentGroupId(), (await group.GetGroupHeadTenantAsync())?.Identifier, (await group.GetTenantAsync("id-b"))?.Identifier));
        // Gamma is outside alpha's group, so asking for it is forbidden rather than returning
        // null.
        await Assert.ThrowsAsync<CustomForbiddenException>(() => group.GetTenantAsync("id-c"));

        var http = alpha.ServiceProvider.GetRequiredService<IHttpContextAccessor>();
        // The header holds a blank entry, then id-b, then id-a. The expected selection is beta,
        // not alpha.
        http.HttpContext = new DefaultHttpContext { Request = { Headers = { ["X-Group-Tenants"] = " ,id-b,id-a" } } };
        Assert.Equal("beta", (await group.GetSelectedTenantAsync())?.Identifier);
        http.HttpContext.Request.Headers["X-Group-Tenants"] = "id-c";
        await Assert.ThrowsAsync<CustomForbiddenException>(() => group.GetSelectedTenantAsync());

        // Gamma has no group, so it is reported as its own group head.
        await using var gamma = await _app.Services.TenantScopeAsync("gamma");
        Assert.Equal("gamma", (await gamma.ServiceProvider.GetRequiredService<ICurrentGroupTenants>().GetGroupHeadTenantAsync())?.Identifier);
    }

    [Fact(Timeout = 20000)]
    public async Task Group_scope_holds_one_scope_per_tenant_and_both_transactions_commit_or_roll_back_together()
    {
        await using var alpha = await _app.Services.TenantScopeAsync("alpha");
        var scope = alpha.ServiceProvider.GetRequiredService<IGroupTenantsScope>();

        // A row for each tenant's database in a fresh scope per tenant; the same key twice fails.
        async Task<IReadOnlyDictionary<string, AsyncServiceScope>> Stage(int alphaRow, int betaRow)
        {
            // Disposing the scopes from the previous call drops their contexts and tracked rows,
            // so each stage starts from fresh contexts.
            await scope.DisposeAndClearActiveScopesAsync();
            // Alpha is named by identifier and beta by id, so both forms are accepted.
            await scope.AddTenantsToCurrentScope(["alpha", "id-b"], default);
            (await scope.GetRequiredServiceAsync<TenantDb>("alpha", default)).Rows.Add(new Row { Id = alphaRow });
            (await scope.GetRequiredServiceAsync<TenantDb>("beta", default)).Rows.Add(new Row { Id = betaRow });
            return await scope.GetActiveScopesAsync(default);
        }
        async Task<(int, int)> Counts()
        {
            await using TenantDb a = Db("alpha"), b = Db("beta");
            return (await a.Rows.CountAsync(), await b.Rows.CountAsync());
        }

        // One scope per tenant: two entries.
        Assert.Equal(2, (await Stage(1, 1)).Count);
        await DefaultGroupTenantsScopeTransactionV1.ExecuteTransactionalAsync(await scope.GetActiveScopesAsync(default), default);
        Assert.Equal((1, 1), await Counts());
        // Beta already has row 1, so its insert fails. The counts stay at (1, 1), which shows that
        // alpha's row 2 was rolled back too. V1 reports the failure by throwing.
        await Assert.ThrowsAsync<DbUpdateException>(async () => await DefaultGroupTenantsScopeTransactionV1.ExecuteTransactionalAsync(await Stage(2, 1), default));
        Assert.Equal((1, 1), await Counts());

        // V2 reports the outcome through Success instead of throwing. Rows 3 and 3 are new, so
        // both commit and the counts become (2, 2).
        Assert.True((await DefaultGroupTenantsScopeTransactionV2.ExecuteTransactionalAsync(await Stage(3, 3), default)).Success);
        Assert.Equal((2, 2), await Counts());
        // Beta's row 1 is a duplicate again, so nothing commits and the counts stay (2, 2).
        Assert.False((await DefaultGroupTenantsScopeTransactionV2.ExecuteTransactionalAsync(await Stage(4, 1), default)).Success);
        Assert.Equal((2, 2), await Counts());
    }

    [Fact]
    public void Group_transaction_flag_holds_for_its_scope_and_refuses_nesting()
    {
        var flag = new GroupTenantsTransactionService();
        using (flag.BeginScope())
        {
            Assert.True(flag.IsInGroupTenantsScopeTransaction());
            // A second BeginScope while one is open throws, so group transactions cannot nest.
            Assert.Throws<InvalidOperationException>(() => flag.BeginScope());
        }
        Assert.False(flag.IsInGroupTenantsScopeTransaction());
    }
}
