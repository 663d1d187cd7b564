/*
 * Holds the entities, seed data and helpers shared by both pipeline test classes, plus the
 * in-memory pipeline tests. A test builds a definition with CommonLinqQueryPipelineBuilder, or
 * reads one from JSON. It then calls BuildExpressionAsync with a BuildContext that maps source
 * names to entity types and carries the services, target and aliases. Finally it executes the
 * result with runtime parameter values and the roots in the order result.Roots lists them.
 * CanBuildExpressionAsync returns coded issues without building, and BuildExpressionAsync throws
 * CommonLinqQueryPipelineBuildException when a definition cannot be built.
 */
using System.Linq.Expressions;
using System.Text.Json;
using System.Text.Json.Nodes;
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.CommonLinq.V1;
using BuildingBlocks.CommonLinq.V1.CommonLinqQueryPipeline;
using BuildingBlocks.Core;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BuildingBlocks.Tests.Linq;

/// <summary>
/// Source entity for the "orders" name. Its scalar properties are what filters, sorts, groups and
/// joins address by name.
/// </summary>
public class Order
{
    public int Id { get; set; }
    public string Customer { get; set; } = "";
    public int CustomerId { get; set; }
    public double Amount { get; set; }
    /// <summary>
    /// Defaults to an empty list, and order 3 is seeded without lines. Unwind therefore yields rows
    /// only for orders 1, 2 and 4.
    /// </summary>
    public List<Line> Lines { get; set; } = [];
}

public class Line
{
    public int Id { get; set; }
    public int OrderId { get; set; }
    public string Sku { get; set; } = "";
    public int Qty { get; set; }
}

public class Customer
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
}

/// <summary>
/// Target type for strongly typed output. Its property names match the projection names Id, Name
/// and Total.
/// </summary>
public class Row
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public double Total { get; set; }
}

/// <summary>
/// Implements the build context as a record. Target defaults to InMemory and Aliases to none, so
/// most tests pass only sources and services.
/// </summary>
public record BuildContext(
    IReadOnlyDictionary<string, CommonLinqQueryPipelineSource> Sources,
    IServiceProvider Services,
    CommonLinqQueryPipelineTarget Target = CommonLinqQueryPipelineTarget.InMemory,
    ICommonLinqAliasRegistry? Aliases = null) : ICommonLinqQueryPipelineBuildContext
{
    /// <summary>
    /// No context service is supplied to any build here.
    /// </summary>
    public IContextService? ContextService => null;
}

/// <summary>Shared data and helpers: the pipeline comes from DI as a user registers it.</summary>
public static class Linq
{
    /// <summary>
    /// Each call returns fresh objects, so no test can change another's data. Order 4 points at
    /// CustomerId 9, which no customer has. Customer 3 (Dee) has no orders, and order 3 has no
    /// lines. The joins and unwinds rely on these gaps.
    /// </summary>
    public static List<Order> Orders() =>
    [
        new() { Id = 1, Customer = "Ann", CustomerId = 1, Amount = 10, Lines = [new() { Id = 1, OrderId = 1, Sku = "A", Qty = 1 }] },
        new() { Id = 2, Customer = "Bob", CustomerId = 2, Amount = 25, Lines = [new() { Id = 2, OrderId = 2, Sku = "A", Qty = 2 }, new() { Id = 3, OrderId = 2, Sku = "B", Qty = 1 }] },
        new() { Id = 3, Customer = "Ann", CustomerId = 1, Amount = 40 },
        new() { Id = 4, Customer = "Cid", CustomerId = 9, Amount = 55, Lines = [new() { Id = 4, OrderId = 4, Sku = "C", Qty = 5 }] },
    ];

    public static List<Customer> Customers() => [new() { Id = 1, Name = "Ann" }, new() { Id = 2, Name = "Bob" }, new() { Id = 3, Name = "Dee" }];

    public static FilterRuleSet Rules(string condition, params (string Field, string Op, string Value)[] rules)
    {
        var set = new FilterRuleSet { Condition = condition };
        foreach (var (field, op, value) in rules)
            set.Rules.Add(new FilterRulesValue { Rule = new FilterRule { Field = field, Operator = op, Value = value } });
        return set;
    }

    /// <summary>
    /// Registers the pipeline, lets the caller add services such as a custom handler, and returns a
    /// scope's provider so scoped registrations resolve.
    /// </summary>
    public static IServiceProvider Services(Action<IServiceCollection>? more = null)
    {
        var services = new ServiceCollection().AddCommonLinqQueryPipeline();
        more?.Invoke(services);
        return services.BuildServiceProvider().CreateScope().ServiceProvider;
    }

    /// <summary>
    /// The "orders" source can be replaced so a test can give it a base filter or allowed fields.
    /// The "customers" source is always plain.
    /// </summary>
    public static BuildContext Context(IServiceProvider sp, CommonLinqQueryPipelineSource? orders = null,
        CommonLinqQueryPipelineTarget target = CommonLinqQueryPipelineTarget.InMemory, ICommonLinqAliasRegistry? aliases = null)
        => new(new Dictionary<string, CommonLinqQueryPipelineSource>
        {
            ["orders"] = orders ?? new(typeof(Order)),
            ["customers"] = new(typeof(Customer)),
        }, sp, target, aliases);

    /// <summary>The roots in the order the build result asks for them.</summary>
    public static IQueryable[] Roots(CommonLinqQueryPipelineBuildResult result, IQueryable orders, IQueryable customers)
        => result.Roots.Select(r => r.ElementType == typeof(Order) ? orders : customers).ToArray();
}

/// <summary>
/// Runs pipelines over LINQ to Objects on the seed lists, with the "take" custom handler
/// registered.
/// </summary>
public class PipelineTests
{
    /// <summary>
    /// Registering TakeHandler as an IQueryTransformHandler makes it available to Custom steps
    /// whose kind is "take".
    /// </summary>
    private readonly IServiceProvider _sp = Linq.Services(s => s.AddScoped<IQueryTransformHandler, TakeHandler>());
    private ICommonLinqQueryPipeline Pipeline => _sp.GetRequiredService<ICommonLinqQueryPipeline>();
    /// <summary>
    /// Each test instance gets its own queryable copy of the seed lists.
    /// </summary>
    private readonly IQueryable _orders = Linq.Orders().AsQueryable(), _customers = Linq.Customers().AsQueryable();

    /// <summary>
    /// Falls back to the default context, executes with the given parameter values, and casts every
    /// row to T.
    /// </summary>
    private async Task<List<T>> Run<T>(CommonLinqQueryPipelineDefinition definition, CommonLinqQueryPipelineBuildOptions? options = null,
        BuildContext? context = null, params object[] param)
    {
        var result = await Pipeline.BuildExpressionAsync(definition, context ?? Linq.Context(_sp), options);
        return result.Execute(param, Linq.Roots(result, _orders, _customers)).Cast<T>().ToList();
    }

    /// <summary>
    /// Returns new options on each access, so no test can change another's options.
    /// </summary>
    private static CommonLinqQueryPipelineBuildOptions Dictionaries => new() { OutputMode = CommonLinqQueryPipelineOutputMode.DictionaryRows };

    /// <summary>Takes the definition parameter "n" rows.</summary>
    private sealed class TakeHandler : IQueryTransformHandler
    {
        /// <summary>
        /// The kind that a Custom step names to reach this handler.
        /// </summary>
        public string Kind => "take";
        /// <summary>
        /// Reports no issues, so every "take" step passes the check.
        /// </summary>
        public Task<CommonLinqQueryPipelineCheckResult> CanBuildAsync(CustomTransform transform, ICommonLinqQueryPipelineStageContext context, CancellationToken cancellationToken = default)
            => Task.FromResult(new CommonLinqQueryPipelineCheckResult());
        /// <summary>
        /// Reads the parameter name from the step's "param" config and looks up its expression
        /// among the definition's parameters. It then wraps the current query in Queryable.Take
        /// with that expression, so the row count is bound when the result executes.
        /// </summary>
        public Task<Expression> BuildAsync(CustomTransform transform, ICommonLinqQueryPipelineStageContext context, CancellationToken cancellationToken = default)
            => Task.FromResult<Expression>(Expression.Call(typeof(Queryable), nameof(Queryable.Take), [context.ElementType], context.Current,
                context.GetParamsDic()[transform.Config!["param"]!.GetValue<string>()]));
    }

    /// <summary>
    /// Resolve throws, so the aliased sort succeeds only if aliases are read through TryGetAliases.
    /// </summary>
    private sealed class Aliases : ICommonLinqAliasRegistry
    {
        public string Resolve(Type entityType, string fieldOrAlias) => throw new NotSupportedException();
        public bool TryGetAliases(Type entityType, out IReadOnlyDictionary<string, string> aliases)
        {
            // Maps the alias "total" to Amount and reports it only for Order. For any other entity
            // the dictionary is filled but the method returns false.
            aliases = new Dictionary<string, string> { ["total"] = "Amount" };
            return entityType == typeof(Order);
        }
    }

    [Fact]
    public async Task Base_filter_constant_parameter_sort_formula_project_page_typed_output_and_count()
    {
        // With the base filter Id < 4 and Amount >= 20, orders 2 (25) and 3 (40) remain. Sorting
        // descending gives 3, 2, and skip 1 take 1 leaves order 2, so Total = 25 * 2 = 50.
        var definition = new CommonLinqQueryPipelineBuilder()
            .Source("o", "orders")
            .Filter("o", Linq.Rules("AND", ("Amount", "gte", "@min")))
            .Sort("o", "Amount", descending: true)
            .Project("o", null, new() { Name = "Id", From = "Id" }, new() { Name = "Name", From = "Customer" }, new() { Name = "Total", Expr = "x.Amount * 2" })
            .Page("o", skip: 1, take: 1)
            .Constant("min", 20)
            .Build();
        // The base filter is attached to the source rather than to the definition.
        var context = Linq.Context(_sp, new(typeof(Order), BaseFilter: Linq.Rules("AND", ("Id", "lt", "4"))));

        // Only one source is used, so the single orders queryable is passed directly as the root.
        var result = await Pipeline.BuildExpressionAsync<Row>(definition, context);
        var rows = result.Execute<Row>([], _orders).ToList();

        var row = Assert.Single(rows);
        Assert.Equal((2, "Bob", 50.0), (row.Id, row.Name, row.Total));
        // The count covers both filtered rows, ignoring the page.
        Assert.Equal(2, result.ExecuteCount(_orders));
    }

    [Fact]
    public async Task Group_by_two_keys_with_each_linq_aggregate_and_having_into_dictionaries()
    {
        // Unlike the SQLite version, Field defaults to null here, so each aggregate that needs a
        // field names it.
        QueryAggregateField Agg(QueryAggregateOp op, string @as, string? field = null) => new() { Op = op.ToString(), As = @as, Field = field };
        // Grouping on Customer and CustomerId gives Ann/1 (orders 1 and 3), Bob/2 and Cid/9. The
        // having N > 1 keeps Ann/1: two distinct Amounts, Sum 50, Avg 25, Min 10, Max 40.
        var definition = new CommonLinqQueryPipelineBuilder().Source("o", "orders")
            .Group("o", ["Customer", "CustomerId"],
                [Agg(QueryAggregateOp.Count, "N"), Agg(QueryAggregateOp.CountDistinct, "D", "Amount"), Agg(QueryAggregateOp.Sum, "Sum", "Amount"),
                 Agg(QueryAggregateOp.Avg, "Avg", "Amount"), Agg(QueryAggregateOp.Min, "Lo", "Amount"), Agg(QueryAggregateOp.Max, "Hi", "Amount")],
                having: Linq.Rules("AND", ("N", "gt", "1")))
            .Build();

        var row = Assert.Single(await Run<Dictionary<string, object>>(definition, Dictionaries));
        Assert.Equal(["Ann", 1, 2, 2, 50.0, 25.0, 10.0, 40.0], row.Values);
        // Keys come in group-key order, then in the order the aggregates are declared.
        Assert.Equal(["Customer", "CustomerId", "N", "D", "Sum", "Avg", "Lo", "Hi"], row.Keys);
    }

    [Fact]
    public async Task Inner_join_flattens_with_prefixed_clashes_and_left_join_nests_nulls()
    {
        // In the inner join, order fields keep their names and the customer's Name is added. The
        // customer's clashing Id is prefixed with the joined dataset's id as c_Id, and order 4 is
        // dropped.
        var inner = new CommonLinqQueryPipelineBuilder().Source("c", "customers").Source("o", "orders")
            .Join("o", "c", "CustomerId", "Id").Sort("o", "Id").Build();
        var rows = await Run<Dictionary<string, object>>(inner, Dictionaries);
        Assert.Equal([1, 2, 3], rows.Select(r => r["Id"]));
        Assert.Equal(["Ann", "Bob", "Ann"], rows.Select(r => r["Name"]));
        Assert.Equal([1, 2, 1], rows.Select(r => r["c_Id"]));

        // Naming the join "Cust" nests the whole Customer under that key. With a left join, order
        // 4 keeps a null there.
        var left = new CommonLinqQueryPipelineBuilder().Source("c", "customers").Source("o", "orders")
            .Join("o", "c", "CustomerId", "Id", QueryJoinKind.Left, "Cust").Build();
        rows = await Run<Dictionary<string, object>>(left, Dictionaries);
        Assert.Equal(["Ann", "Bob", "Ann", null], rows.Select(r => ((Customer?)r["Cust"])?.Name));
    }

    [Fact]
    public async Task Union_concat_or_distinct_unwind_and_distinct_by_fields()
    {
        // Dataset b holds orders 2, 3 and 4 and a holds 1 and 2, so the two datasets overlap only
        // on order 2.
        CommonLinqQueryPipelineDefinition Union(bool distinct) => new CommonLinqQueryPipelineBuilder()
            .Source("b", "orders").Filter("b", Linq.Rules("AND", ("Amount", "gt", "20")))
            .Source("a", "orders").Filter("a", Linq.Rules("AND", ("Amount", "lt", "30"))).Union("a", "b", distinct).Build();
        // Without distinct, order 2 appears twice. With distinct it appears once.
        Assert.Equal([1, 2, 2, 3, 4], (await Run<Order>(Union(false))).Select(o => o.Id).Order());
        Assert.Equal([1, 2, 3, 4], (await Run<Order>(Union(true))).Select(o => o.Id).Order());

        var unwind = new CommonLinqQueryPipelineBuilder().Source("o", "orders").Unwind("o", "Lines").Build();
        Assert.Equal(["A", "A", "B", "C"], (await Run<Line>(unwind)).Select(l => l.Sku));

        // Distinct on Sku after unwinding keeps one line per sku, the first seen: A, B, C.
        var distinct = new CommonLinqQueryPipelineBuilder().Source("o", "orders").Unwind("o", "Lines").Distinct("o", "Sku").Build();
        Assert.Equal(["A", "B", "C"], (await Run<Line>(distinct)).Select(l => l.Sku));
        // Order 3 repeats Ann/1 from order 1 and is dropped, so the first row of each key pair is
        // kept: ids 1, 2, 4.
        var byTwo = new CommonLinqQueryPipelineBuilder().Source("o", "orders").Distinct("o", "Customer", "CustomerId").Build();
        Assert.Equal([1, 2, 4], (await Run<Order>(byTwo)).Select(o => o.Id));
    }

    [Fact]
    public async Task Custom_handler_reads_a_definition_parameter_and_first_last_run_single()
    {
        // The parameter expression is registered with Parameter("n", n). TakeHandler finds it by
        // the name in its config, and its value arrives as the first element of the parameter
        // array at execution.
        var n = Expression.Parameter(typeof(int), "n");
        var take = new CommonLinqQueryPipelineBuilder().Source("o", "orders").Sort("o", "Amount", true)
            .Custom("o", "take", new JsonObject { ["param"] = "n" }).Parameter("n", n).Build();
        // Sorted descending by Amount, the order is 4 (55), 3 (40), ...; n = 2 keeps ids 4 and 3.
        Assert.Equal([4, 3], (await Run<Order>(take, param: 2)).Select(o => o.Id));

        // Ascending, the order is 1, 2, 3, 4. Take n = 2 keeps 1 and 2, and Last then picks order
        // 2.
        var last = new CommonLinqQueryPipelineBuilder().Source("o", "orders").Sort("o", "Amount")
            .Custom("o", "take", new JsonObject { ["param"] = "n" }).Last("o").Parameter("n", n).Build();
        var result = await Pipeline.BuildExpressionAsync(last, Linq.Context(_sp));
        // Ending with Last makes the result a single row, which is read with ExecuteSingle.
        Assert.True(result.IsSingleRow);
        Assert.Equal(2, result.ExecuteSingle<Order>([2], _orders).Id);

        // No order has Id > 9, so First yields the default, null.
        var first = new CommonLinqQueryPipelineBuilder().Source("o", "orders").Filter("o", Linq.Rules("AND", ("Id", "gt", "9"))).First("o").Build();
        result = await Pipeline.BuildExpressionAsync(first, Linq.Context(_sp));
        Assert.Null(result.ExecuteSingle<Order?>([], _orders));
    }

    [Fact]
    public async Task Aliases_resolve_fields_and_a_definition_read_from_json_keeps_its_rules()
    {
        // "total" resolves to Amount through the alias registry, so this is a descending Amount
        // sort: 4, 3, 2, 1.
        var aliased = new CommonLinqQueryPipelineBuilder().Source("o", "orders").Sort("o", "total", true).Build();
        Assert.Equal([4, 3, 2, 1], (await Run<Order>(aliased, context: Linq.Context(_sp, aliases: new Aliases()))).Select(o => o.Id));

        // Customer eq "@who" reads the constant "Bob", which keeps order 2, and Amount > 50 keeps
        // order 4. Sorting Id descending gives 4, 2.
        var json = """
            {"Datasets":[{"Id":"o","FromSource":"orders","Transforms":[
              {"type":"filter","Filter":{"condition":"OR","rules":[{"rule":{"field":"Customer","operator":"eq","value":"@who"}},{"rule":{"field":"Amount","operator":"gt","value":"50"}}]}},
              {"type":"sort","Fields":[{"Field":"Id","Descending":true}]}]}],
             "Constants":{"who":"Bob"}}
            """;
        var definition = JsonSerializer.Deserialize<CommonLinqQueryPipelineDefinition>(json)!;
        Assert.Equal([4, 2], (await Run<Order>(definition)).Select(o => o.Id));
        // Serializing the definition and reading it back must give the same rows, so the rules
        // survive a JSON round trip.
        var again = JsonSerializer.Deserialize<CommonLinqQueryPipelineDefinition>(JsonSerializer.Serialize(definition))!;
        Assert.Equal([4, 2], (await Run<Order>(again)).Select(o => o.Id));
    }

    [Fact]
    public async Task Sort_on_a_clone_leaves_the_source_builder_and_its_definitions()
    {
        // Build takes the definition from the source builder before the clone is changed.
        var source = new CommonLinqQueryPipelineBuilder().Source("o", "orders").Sort("o", "Customer");
        var built = source.Build();
        // Sorting the clone by Amount must leave the source builder and its already-built
        // definition untouched.
        source.Clone().Sort("o", "Amount", descending: true);
        // Sorting by Customer alone gives Ann (1, 3), Bob (2), Cid (4). The two Ann rows keep
        // their seed order because LINQ to Objects sorts stably.
        Assert.Equal([1, 3, 2, 4], (await Run<Order>(built)).Select(o => o.Id));
    }

    [Theory]
    [InlineData(0)]
    [InlineData(9)]
    public void Key_types_past_the_hash_combine_overloads_hash_by_value(int count)
    {
        // Reaches the key-type factory by reflection. It takes (name, type) pairs and returns a
        // generated type with one property per pair.
        var create = typeof(ICommonLinqQueryPipeline).Assembly
            .GetType("BuildingBlocks.CommonLinq.V1.CommonLinqQueryPipeline.CommonLinqQueryPipelineKeyType")!.GetMethod("Create")!;
        // 0 covers a key with no properties, and 9 goes past the eight values that the
        // HashCode.Combine overloads take.
        var type = (Type)create.Invoke(null, [Enumerable.Range(0, count).Select(i => ($"P{i}", typeof(int))).ToList()])!;
        // Builds a key instance with every property set to the same value.
        object Key(int value)
        {
            var key = Activator.CreateInstance(type)!;
            foreach (var property in type.GetProperties())
                property.SetValue(key, value);
            return key;
        }
        // Distinct depends on Equals and GetHashCode. With no properties all three keys are equal,
        // giving 1. Otherwise Key(1) twice collapses and Key(2) stays apart, giving 2.
        Assert.Equal(count == 0 ? 1 : 2, new[] { Key(1), Key(1), Key(2) }.Distinct().Count());
    }

    [Fact]
    public async Task Cache_keeps_definitions_with_other_captured_predicates_apart_and_binds_prebuilt_fields()
    {
        // Each call captures its own min in a closure, so two definitions differ only in a
        // captured value.
        static Expression<Func<Order, bool>> Over(double min) => o => o.Amount > min;
        // Also projects Big through a prebuilt expression instead of a field name or text formula.
        CommonLinqQueryPipelineDefinition Definition(double min) => new CommonLinqQueryPipelineBuilder().Source("o", "orders")
            .FilterPredicate("o", Over(min))
            .Project("o", null, new() { Name = "Id", From = "Id" }, new() { Name = "Big", Expression = (Expression<Func<Order, bool>>)(o => o.Amount > 30) })
            .Build();

        // With min 30, only orders 3 (40) and 4 (55) pass, and both have Amount > 30, so Big is
        // true.
        var rows = await Run<Dictionary<string, object>>(Definition(30), Dictionaries);
        Assert.Equal([(3, true), (4, true)], rows.Select(r => ((int)r["Id"], (bool)r["Big"])));
        // With min 5, all four orders must come back. Reusing the first build's predicate would
        // return two.
        Assert.Equal(4, (await Run<Dictionary<string, object>>(Definition(5), Dictionaries)).Count);
    }

    [Fact]
    public async Task Check_reports_coded_issues_and_build_refuses_an_invalid_definition()
    {
        // Only checks the definition without building it, and returns the issue codes in the order
        // they were reported.
        async Task<string[]> Codes(CommonLinqQueryPipelineDefinition d, BuildContext? c = null, CommonLinqQueryPipelineBuildOptions? o = null)
            => [.. (await Pipeline.CanBuildExpressionAsync(d, c ?? Linq.Context(_sp), o)).Issues.Select(i => i.Code)];

        // No source is registered under "nowhere".
        Assert.Equal(["source-not-found"], await Codes(new CommonLinqQueryPipelineBuilder().Source("o", "nowhere").Build()));
        // Dataset a reads from b and b reads from a. Contains is used because other issues may be
        // reported alongside the cycle.
        Assert.Contains("dataset-cycle", await Codes(new CommonLinqQueryPipelineBuilder().Dataset("a", "b").Dataset("b", "a").Build()));
        // "@who" names neither a constant nor a parameter of the definition.
        Assert.Equal(["filter-param-missing"], await Codes(new CommonLinqQueryPipelineBuilder().Source("o", "orders")
            .Filter("o", Linq.Rules("AND", ("Customer", "eq", "@who"))).Build()));
        // Strongly typed output needs OutputType, and none is given.
        Assert.Equal(["output-type-missing"], await Codes(new CommonLinqQueryPipelineBuilder().Source("o", "orders").Build(),
            o: new() { OutputMode = CommonLinqQueryPipelineOutputMode.StronglyTyped }));

        // StDev on the default in-memory target is reported by this code as available only on EF.
        Assert.Equal(["group-aggregate-ef-only"], await Codes(new CommonLinqQueryPipelineBuilder().Source("o", "orders")
            .Group("o", ["Customer"], [new() { Op = "StDev", Field = "Amount", As = "S" }]).Build()));

        // Only Id and Amount may be used on orders.
        var allowlisted = Linq.Context(_sp, new(typeof(Order), AllowedFields: new HashSet<string> { "Id", "Amount" }));
        // The Amount sort passes, the Customer sort is outside the allowed fields, and the text
        // formula is rejected once fields are restricted.
        Assert.Equal(["field-not-allowed", "raw-expression-not-allowed"], await Codes(new CommonLinqQueryPipelineBuilder().Source("o", "orders")
            .Sort("o", "Amount").Sort("o", "Customer").Project("o", null, new QueryProjectionField { Name = "T", Expr = "x.Amount + 1" }).Build(), allowlisted));
        // An aggregate given as a text formula is rejected the same way as a projection formula.
        Assert.Equal(["raw-expression-not-allowed"], await Codes(new CommonLinqQueryPipelineBuilder().Source("o", "orders")
            .Group("o", ["Id"], [new() { Op = "Max", Expr = "x.Customer.Length", As = "L" }]).Build(), allowlisted));

        // A warning from the option check does not stop the dataset and output checks.
        Assert.Equal(["output-mode-not-translatable", "sort-field-not-found"], await Codes(new CommonLinqQueryPipelineBuilder().Source("o", "orders")
            .Sort("o", "Nope").Build(), Linq.Context(_sp, target: CommonLinqQueryPipelineTarget.EntityFramework), Dictionaries));

        // No handler is registered for the kind "nope".
        var unknown = new CommonLinqQueryPipelineBuilder().Source("o", "orders").Custom("o", "nope").Build();
        // The build runs the same checks and throws, carrying the issues with the dataset id and
        // the index of the failing step.
        var error = await Assert.ThrowsAsync<CommonLinqQueryPipelineBuildException>(() => Pipeline.BuildExpressionAsync(unknown, Linq.Context(_sp)));
        Assert.Contains(error.Issues, i => i is { Code: "custom-handler-not-found", DatasetId: "o", TransformIndex: 0 });
    }
}
