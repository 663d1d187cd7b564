using System.Net;
using App.Grpc.Protobuf.Common.v1;
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.EFCore;
using BuildingBlocks.GrpcClient;
using BuildingBlocks.Lookups;
using BuildingBlocks.Web;
using Grpc.Core;
using Mapster;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Xunit;

namespace BuildingBlocks.Tests.EFCore;

// Scope, search, filter by ids and lookups over the seeded Alpha(1), Beta(2), Gamma(3) on SQLite.
public class EfCoreQueryTests : IAsyncLifetime
{
    /// <summary>
    /// Narrows only Item queries, to Qty &gt;= 2, so the seeded Alpha (Qty 1) drops out and Beta
    /// and Gamma remain. Queries over any other entity type pass through unchanged.
    /// </summary>
    private class MinQtyScope : IEntityScopeQuery
    {
        public Task<IQueryable<TEntity>> ApplyScopeQueryAsync<TEntity>(IQueryable<TEntity> query, CancellationToken cancellationToken = default) where TEntity : class
            => Task.FromResult(query is IQueryable<Item> items ? (IQueryable<TEntity>)items.Where(i => i.Qty >= 2) : query);
    }

    private readonly string _dir = Directory.CreateTempSubdirectory("bb-efquery-").FullName;
    private ServiceProvider _sp = null!;
    private AsyncServiceScope _scope;
    private IServiceProvider Sp => _scope.ServiceProvider;
    private ShopDb Db => Sp.GetRequiredService<ShopDb>();

    public async Task InitializeAsync()
    {
        // Mapster config is global. Lookups read Item.Name as Text, and every lookup assertion
        // below compares Text.
        TypeAdapterConfig<Item, CommonLookupResDto>.NewConfig().Map(d => d.Text, s => s.Name);
        _sp = EfCoreFixture.Services().AddCustomDbContext<ShopDb>().UseSqlite<ShopDb>(_dir)
            .AddCustomDataSeeders(typeof(ShopDb).Assembly).AddSingleton<IEntityScopeQuery, MinQtyScope>().BuildServiceProvider();
        var tenant = EfCoreFixture.Tenant("q");
        // Migrates and seeds tenant "q" first. The scope below then resolves a ShopDb on that
        // tenant's file.
        await _sp.__MigrateThenSeedDataForSingleTenantAsync<ShopDb>(tenant, true);
        _scope = _sp.CreateTenantAsyncScope(tenant);
    }

    public async Task DisposeAsync()
    {
        await _scope.DisposeAsync();
        await _sp.DisposeAsync();
        // Pooled SQLite connections keep the database file open, and an open file can make the
        // directory delete fail.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Ordering by Id gives the assertions a fixed row order.
    /// </summary>
    private static async Task<string[]> Names(Task<IQueryable<Item>> query) => [.. (await query).OrderBy(i => i.Id).Select(i => i.Name)];

    [Fact]
    public async Task Search_and_filter_by_ids_keep_only_matching_rows()
    {
        // Uppercase "ALP" still finds "Alpha", so the search on the contains-searchable Name
        // ignores case here.
        Assert.Equal(["Alpha"], await Names(Sp.ApplySearchAsync(Db.Items, "ALP", default)));
        Assert.Empty(await Names(Sp.ApplySearchAsync(Db.Items, "zzz", default)));
        Assert.Equal(["Beta", "Gamma"], await Names(Sp.QueryFilterByIdsAsync(Db.Items, "2,3", default)));
        // "C3" is Gamma's Code, not an Id, and it still selects Gamma.
        Assert.Equal(["Gamma"], await Names(Sp.QueryFilterByIdsAsync(Db.Items, "C3", default)));
        Assert.Empty(await Names(Sp.QueryFilterByIdsAsync(Db.Items, "999", default)));
    }

    [Fact]
    public async Task Scope_query_narrows_the_set_and_lookups_by_id_all_and_page_stay_inside_it()
    {
        Assert.Equal(["Beta", "Gamma"], await Names(Sp.GetScopedQueryableAsync<Item>()));
        Assert.Equal(2, (await Sp.GetScopedQueryableAsync(typeof(Item))).Cast<Item>().Count());

        var all = await Sp.GetCommonLookupsQueryableAsync<Item>(orders: new Dictionary<string, CommonPropOrderValue> { ["Name"] = CommonPropOrderValue.Desc });
        // Lookup Id is the int key as a string, Code is carried through, and the rows are sorted
        // by Name descending inside the scope.
        Assert.Equal([("3", "Gamma", "C3"), ("2", "Beta", "B2")], all.AsEnumerable().Select(l => (l.Id, l.Text, l.Code)));
        Assert.Equal(["Beta"], all.Skip(1).Take(1).Select(l => l.Text));
        // Alpha is asked for but is already removed by the scope, so only Beta comes back.
        Assert.Equal(["Beta"], (await Sp.GetCommonLookupsQueryableByTypeAsync(typeof(Item), ids: "1,2"))!.Select(l => l.Text));
        var v1 = new Dictionary<string, CommonPropFilterItemDto> { ["Name"] = new() { ConOp = CommonCondOpValue.Ne, Value = "Beta" } };
        Assert.Equal(["Gamma"], (await Sp.GetCommonLookupsQueryableAsync<Item>(filters: v1)).Select(l => l.Text));
    }

    [Fact]
    public async Task A_filter_formula_that_fails_to_parse_fails_the_read_instead_of_being_left_out()
    {
        // Wraps one formula rule, "gte 3", in an AND set nested in another AND set.
        static FilterRuleSet Set(string fieldExpr) => new() { Condition = "AND", Rules = { new FilterRulesValue { RuleSet = new FilterRuleSet
            { Condition = "AND", Rules = { new FilterRulesValue { Rule = new FilterRule { FieldExpression = fieldExpr, Operator = "gte", Value = "3" } } } } } } };
        Assert.Equal(["Gamma"], (await Sp.GetCommonLookupsQueryableAsync<Item>(filtersV3: Set("x.Qty + 0"))).Select(l => l.Text));
        // A misspelled property or a cut-off formula must throw. Dropping the rule would instead
        // return every scoped row.
        foreach (var bad in new[] { "x.Qtty + 0", "x.Qty +" })
            await Assert.ThrowsAnyAsync<Exception>(() => Sp.GetCommonLookupsQueryableAsync<Item>(filtersV3: Set(bad)));
    }
}

// The lookup client handed out for a name calls the address configured under that name.
public class LookupClientTests
{
    private class Lookups : CommonServiceLookupsService.CommonServiceLookupsServiceBase
    {
        public override Task<CommonLookupResDtoMessage> LookupGetById(CommonActionByIdReqDto request, ServerCallContext context)
            => Task.FromResult(new CommonLookupResDtoMessage { Data = new CommonLookupResDto { Id = request.Id, Text = "found" } });
    }

    [Fact]
    public async Task Client_for_a_name_calls_the_service_at_that_names_address()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        // Port 0 lets the OS pick a free port. Only HTTP/2 is offered because gRPC without TLS
        // needs it from the first request.
        builder.WebHost.UseKestrel(k => k.Listen(IPAddress.Loopback, 0, l => l.Protocols = HttpProtocols.Http2));
        builder.Services.AddGrpc();
        await using var app = builder.Build();
        app.MapGrpcService<Lookups>();
        await app.StartAsync();
        // Read back after start to learn the port that was actually bound.
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.Single();

        var services = new ServiceCollection();
        services.AddCustomTenantlessGrpcClient<CommonServiceLookupsService.CommonServiceLookupsServiceClient>("lookups", (_, o) => o.Address = new Uri(address));
        // A second name points at port 1. If "lookups" resolved to this address, the call would
        // fail instead of replying.
        services.AddCustomTenantlessGrpcClient<CommonServiceLookupsService.CommonServiceLookupsServiceClient>("other", (_, o) => o.Address = new Uri("http://127.0.0.1:1"));
        var client = services.BuildServiceProvider().GetCommonLookupsServiceClient("lookups");

        // The deadline bounds the call, so a wrong address fails the test rather than hanging it.
        var reply = await client.LookupGetByIdAsync(new CommonActionByIdReqDto { Id = "7" }, deadline: DateTime.UtcNow.AddSeconds(30));
        Assert.Equal(("7", "found"), (reply.Data.Id, reply.Data.Text));
    }
}
