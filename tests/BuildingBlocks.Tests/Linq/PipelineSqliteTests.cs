/*
 * Runs the query pipeline against EF Core on an in-memory SQLite database, so the built
 * expressions must translate to SQL rather than run as LINQ to Objects. xUnit creates a new class
 * instance per test, and each constructor opens its own connection, creates the schema, seeds the
 * shared orders and customers, then clears the change tracker. Build resolves the pipeline from
 * DI, builds with the EntityFramework target, and pairs the result with no-tracking DbSets in the
 * order the result lists its roots. Run is the shortcut that executes with no parameters and
 * materializes the rows.
 */
using BuildingBlocks.CommonLinq.V1.CommonLinqQueryPipeline;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BuildingBlocks.Tests.Linq;

/// <summary>
/// Line has no DbSet of its own. EF discovers it through Order.Lines, and by convention takes
/// OrderId as its foreign key.
/// </summary>
public class ShopDb(DbContextOptions<ShopDb> options) : DbContext(options)
{
    public DbSet<Order> Orders => Set<Order>();
    public DbSet<Customer> Customers => Set<Customer>();
}

/// <summary>The pipeline's lambdas run by EF Core on SQLite (target EntityFramework).</summary>
public sealed class PipelineSqliteTests : IDisposable
{
    /// <summary>
    /// An in-memory SQLite database lives only as long as its connection is open, so one connection
    /// is held for the whole test and handed to the context.
    /// </summary>
    private readonly SqliteConnection _connection = new("DataSource=:memory:");
    private readonly ShopDb _db;
    private readonly IServiceProvider _sp = Linq.Services();

    public PipelineSqliteTests()
    {
        // The connection is opened before EnsureCreated. If EF opened and closed it itself, the
        // schema and the seed rows would be lost.
        _connection.Open();
        _db = new ShopDb(new DbContextOptionsBuilder<ShopDb>().UseSqlite(_connection).Options);
        _db.Database.EnsureCreated();
        _db.AddRange(Linq.Orders());
        _db.AddRange(Linq.Customers());
        _db.SaveChanges();
        // Clearing the tracker drops the seeded instances, so the queries below read rows back
        // from SQLite instead of reusing tracked objects.
        _db.ChangeTracker.Clear();
    }

    public void Dispose()
    {
        // The context is disposed before the connection it was given, and closing that connection
        // discards the database.
        _db.Dispose();
        _connection.Dispose();
    }

    /// <summary>
    /// The options are passed through to the pipeline. The roots come back in the order
    /// result.Roots asks for them, which is the order Execute expects.
    /// </summary>
    private async Task<(CommonLinqQueryPipelineBuildResult Result, IQueryable[] Roots)> Build(CommonLinqQueryPipelineBuilder builder,
        CommonLinqQueryPipelineBuildOptions? options = null)
    {
        var result = await _sp.GetRequiredService<ICommonLinqQueryPipeline>()
            .BuildExpressionAsync(builder.Build(), Linq.Context(_sp, target: CommonLinqQueryPipelineTarget.EntityFramework), options);
        return (result, Linq.Roots(result, _db.Orders.AsNoTracking(), _db.Customers.AsNoTracking()));
    }

    private async Task<List<T>> Run<T>(CommonLinqQueryPipelineBuilder builder)
    {
        var (result, roots) = await Build(builder);
        // The empty array means the definition binds no runtime parameters.
        return result.Execute<T>([], roots).ToList();
    }

    [Fact]
    public async Task Filter_sort_formula_page_typed_output_count_and_last()
    {
        // Filter Customer contains "N" OR Amount >= 50 keeps orders 1 and 3 (Ann) and order 4
        // (55). Bob's order is out: its Amount is 25 and its name has no "n". Sorting by Amount
        // descending gives 4, 3, 1, and skip 1 take 2 leaves 3 and 1, with Total = Amount * 2 = 80
        // and 20. Ann matching "N" means this target is expected to compare text without regard to
        // case.
        var (result, roots) = await Build(new CommonLinqQueryPipelineBuilder().Source("o", "orders")
            .Filter("o", Linq.Rules("OR", ("Customer", "contains", "N"), ("Amount", "gte", "@min")))
            .Sort("o", "Amount", descending: true)
            .Project("o", null, new() { Name = "Id", From = "Id" }, new() { Name = "Name", From = "Customer" }, new() { Name = "Total", Expr = "x.Amount * 2" })
            .Page("o", skip: 1, take: 2).Constant("min", 50),
            new() { OutputMode = CommonLinqQueryPipelineOutputMode.StronglyTyped, OutputType = typeof(Row) });

        Assert.Equal([(3, "Ann", 80.0), (1, "Ann", 20.0)], result.Execute<Row>([], roots).AsEnumerable().Select(r => (r.Id, r.Name, r.Total)));
        // The count covers the three filtered rows and ignores the skip and take of the page step.
        Assert.Equal(3, result.ExecuteCount(roots));

        (result, roots) = await Build(new CommonLinqQueryPipelineBuilder().Source("o", "orders").Sort("o", "Amount").Last("o"));
        // Sorting ascending by Amount puts order 4 (55) last.
        Assert.Equal(4, result.ExecuteSingle<Order>([], roots).Id);
    }

    [Fact]
    public async Task Group_aggregates_join_union_and_unwind_translate()
    {
        // Builds an aggregate whose Op is the enum member's name. Field defaults to Amount, and
        // Count passes null because it needs no field.
        QueryAggregateField Agg(QueryAggregateOp op, string @as, string? field = "Amount") => new() { Op = op.ToString(), As = @as, Field = field };
        // Grouping by Customer gives Ann (orders 1 and 3), Bob and Cid. The having N > 1 keeps
        // only Ann: N = 2, one distinct CustomerId, Sum 50, Avg 25, Min 10, Max 40. The group key
        // comes first in the dictionary, followed by the aggregates in the order they are
        // declared.
        var (result, roots) = await Build(new CommonLinqQueryPipelineBuilder().Source("o", "orders")
            .Group("o", ["Customer"], [Agg(QueryAggregateOp.Count, "N", null), Agg(QueryAggregateOp.CountDistinct, "D", "CustomerId"),
                Agg(QueryAggregateOp.Sum, "Sum"), Agg(QueryAggregateOp.Avg, "Avg"), Agg(QueryAggregateOp.Min, "Lo"), Agg(QueryAggregateOp.Max, "Hi")],
                having: Linq.Rules("AND", ("N", "gt", "1"))),
            new() { OutputMode = CommonLinqQueryPipelineOutputMode.DictionaryRows });
        var group = Assert.Single(result.Execute<Dictionary<string, object>>([], roots).ToList());
        Assert.Equal(["Ann", 2, 1, 50.0, 25.0, 10.0, 40.0], group.Values);

        // The inner join on CustomerId = Id drops order 4, whose CustomerId 9 has no customer.
        // Name is projected from the joined customer because Order has no Name.
        var inner = await Run<object>(new CommonLinqQueryPipelineBuilder().Source("c", "customers").Source("o", "orders")
            .Join("o", "c", "CustomerId", "Id").Project("o", null, new() { Name = "Id", From = "Id" }, new() { Name = "Name", From = "Name" }).Sort("o", "Id"));
        Assert.Equal(["1 Ann", "2 Bob", "3 Ann"], inner.Select(r => $"{r.GetType().GetProperty("Id")!.GetValue(r)} {r.GetType().GetProperty("Name")!.GetValue(r)}"));

        // The left join keeps order 4, and its Name projects as null.
        var left = await Run<object>(new CommonLinqQueryPipelineBuilder().Source("c", "customers").Source("o", "orders")
            .Join("o", "c", "CustomerId", "Id", QueryJoinKind.Left).Sort("o", "Id").Project("o", null, new QueryProjectionField { Name = "Name", From = "Name" }));
        Assert.Equal(["Ann", "Bob", "Ann", null], left.Select(r => r.GetType().GetProperty("Name")!.GetValue(r)));

        // Dataset b holds orders 2, 3 and 4 (Amount > 20), and a holds 1 and 2 (Amount < 30). The
        // default union keeps both copies of order 2. The ids are sorted because the output order
        // is not part of the check.
        var union = await Run<Order>(new CommonLinqQueryPipelineBuilder()
            .Source("b", "orders").Filter("b", Linq.Rules("AND", ("Amount", "gt", "20")))
            .Source("a", "orders").Filter("a", Linq.Rules("AND", ("Amount", "lt", "30"))).Union("a", "b"));
        Assert.Equal([1, 2, 2, 3, 4], union.Select(o => o.Id).Order());

        // Order 3 has no lines and contributes nothing. The other three orders yield four lines,
        // and sorting by Id gives skus A, A, B, C.
        var lines = await Run<Line>(new CommonLinqQueryPipelineBuilder().Source("o", "orders").Unwind("o", "Lines").Sort("o", "Id"));
        Assert.Equal(["A", "A", "B", "C"], lines.Select(l => l.Sku));
    }
}
