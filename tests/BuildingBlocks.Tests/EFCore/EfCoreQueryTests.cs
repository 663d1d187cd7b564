using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.EFCore;
using BuildingBlocks.Lookups;
using BuildingBlocks.Web;
using Mapster;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BuildingBlocks.Tests.EFCore;

// Scope, search, filter by ids and lookups over the seeded Alpha(1), Beta(2), Gamma(3) on SQLite.
public class EfCoreQueryTests : IAsyncLifetime
{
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
        TypeAdapterConfig<Item, CommonLookupResDto>.NewConfig().Map(d => d.Text, s => s.Name);
        _sp = EfCoreFixture.Services().AddCustomDbContext<ShopDb>().UseSqlite<ShopDb>(_dir)
            .AddCustomDataSeeders(typeof(ShopDb).Assembly).AddSingleton<IEntityScopeQuery, MinQtyScope>().BuildServiceProvider();
        var tenant = EfCoreFixture.Tenant("q");
        await _sp.__MigrateThenSeedDataForSingleTenantAsync<ShopDb>(tenant, true);
        _scope = _sp.CreateTenantAsyncScope(tenant);
    }

    public async Task DisposeAsync()
    {
        await _scope.DisposeAsync();
        await _sp.DisposeAsync();
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, true);
    }

    private static async Task<string[]> Names(Task<IQueryable<Item>> query) => [.. (await query).OrderBy(i => i.Id).Select(i => i.Name)];

    [Fact]
    public async Task Search_and_filter_by_ids_keep_only_matching_rows()
    {
        Assert.Equal(["Alpha"], await Names(Sp.ApplySearchAsync(Db.Items, "ALP", default)));
        Assert.Empty(await Names(Sp.ApplySearchAsync(Db.Items, "zzz", default)));
        Assert.Equal(["Beta", "Gamma"], await Names(Sp.QueryFilterByIdsAsync(Db.Items, "2,3", default)));
        Assert.Equal(["Gamma"], await Names(Sp.QueryFilterByIdsAsync(Db.Items, "C3", default)));
        Assert.Empty(await Names(Sp.QueryFilterByIdsAsync(Db.Items, "999", default)));
    }

    [Fact]
    public async Task Scope_query_narrows_the_set_and_lookups_by_id_all_and_page_stay_inside_it()
    {
        Assert.Equal(["Beta", "Gamma"], await Names(Sp.GetScopedQueryableAsync<Item>()));
        Assert.Equal(2, (await Sp.GetScopedQueryableAsync(typeof(Item))).Cast<Item>().Count());

        var all = await Sp.GetCommonLookupsQueryableAsync<Item>(orders: new Dictionary<string, CommonPropOrderValue> { ["Name"] = CommonPropOrderValue.Desc });
        Assert.Equal([("3", "Gamma", "C3"), ("2", "Beta", "B2")], all.AsEnumerable().Select(l => (l.Id, l.Text, l.Code)));
        Assert.Equal(["Beta"], all.Skip(1).Take(1).Select(l => l.Text));
        Assert.Equal(["Beta"], (await Sp.GetCommonLookupsQueryableByTypeAsync(typeof(Item), ids: "1,2"))!.Select(l => l.Text));
    }
}
