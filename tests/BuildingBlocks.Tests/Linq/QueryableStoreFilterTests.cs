using System.Linq.Expressions;
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.Abstractions.Persistence;
using BuildingBlocks.Core;
using BuildingBlocks.Core.Attributes;
using BuildingBlocks.Grpcs;
using BuildingBlocks.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace BuildingBlocks.Tests.Linq;

/// <summary>
/// The rule-set filters (ApplyFilters over the predicate builder), the orders and the lookup projection, as a
/// queryable store service runs them for a request.
/// </summary>
public class QueryableStoreFilterTests
{
    /// <summary>
    /// Ref feeds the lookup Code through EntityCodeProp and Tag feeds the lookup Kv through
    /// AdditionalLookupKv. Big is a long? so it can be compared against the int Score, and Kind is
    /// an enum so it can be compared against a string.
    /// </summary>
    public class Item : IHasIdProp<string>, ICustomGrpcResponseData
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public int Score { get; set; }
        public int? Rank { get; set; }
        [EntityCodeProp] public string? Ref { get; set; }
        [AdditionalLookupKv] public string Tag { get; set; } = "";
        public long? Big { get; set; }
        public Letter Kind { get; set; }
    }

    public enum Letter { Alpha, Beta }

    public class Keyed
    {
        public int Key { get; set; }
    }

    private class Store() : AbstractGenericQueryableCommonStoreService<Item>(NullLogger.Instance, new ServiceCollection().BuildServiceProvider())
    {
        /// <summary>
        /// A new list is built on every call, so rows come back as 1,2,3,4 unless the request
        /// orders them. Row 1 has a null Rank, and row 2 has a null Ref, an empty Tag and a null
        /// Big.
        /// </summary>
        public override IQueryable<Item> GetQuery() => new List<Item>
        {
            new() { Id = "1", Name = "Alpha", Score = 10, Ref = "R1", Tag = "red", Big = 10 },
            new() { Id = "2", Name = "beta", Score = 20, Rank = 2, Kind = Letter.Beta },
            new() { Id = "3", Name = "Gamma", Score = 30, Rank = 3, Ref = "R3", Tag = "blue", Big = (1L << 32) + 30 },
            new() { Id = "4", Name = "delta", Score = 20, Rank = 4, Ref = "R4", Tag = "x", Big = 20 },
        }.AsQueryable();

        protected override IQueryable<CommonLookupResDto> QueryProjectToLookup(IQueryable<Item> query)
            => query.Select(LookupProjectionExtensions.BuildLookupProjection<Item>());

        /// <summary>
        /// Only the read paths are tested here, so every write throws.
        /// </summary>
        protected override Task<Item> InternalAddAsync(Item req, CancellationToken ct = default) => throw new NotSupportedException();
        protected override Task InternalDeleteAsync(CommonActionByIdReqDto req, CancellationToken ct = default) => throw new NotSupportedException();
        protected override Task<Item> InternalUpdateAsync(Item req, CancellationToken ct = default) => throw new NotSupportedException();
    }

    private readonly Store _store = new();

    /// <summary>
    /// An empty field together with fieldExpr filters on a formula over x, and valueExpr takes the
    /// place of the constant value.
    /// </summary>
    private static FilterRulesValue Rule(string field, string op, string value, string fieldExpr = "", string valueExpr = "")
        => new() { Rule = new FilterRule { Field = field, Operator = op, Value = value, FieldExpression = fieldExpr, ValueExpression = valueExpr } };

    private static FilterRuleSet Set(string condition, params FilterRulesValue[] rules) => new() { Condition = condition, Rules = { rules } };

    /// <summary>
    /// The status is checked before the ids are joined, so a failed request cannot pass as an empty
    /// result.
    /// </summary>
    private async Task<string> Ids(FilterRuleSet? v3, Action<CommonGetAllReqDto>? more = null)
    {
        var req = new CommonGetAllReqDto { FiltersV3 = v3 };
        more?.Invoke(req);
        var reply = await _store.GetAllAsync(req);
        Assert.Equal(200, reply.Status);
        return string.Join(",", reply.Data.Items.Select(i => i.Id));
    }

    /// <summary>
    /// Text comparisons ignore case. "Name lt c" keeps Alpha and beta but not Gamma, although 'G'
    /// sorts before 'c' in ordinal order. An empty value on the nullable Rank matches only row 1,
    /// which has a null Rank.
    /// </summary>
    [Theory]
    [InlineData("Score", "eq", "20", "2,4")]
    [InlineData("Score", "!=", "20", "1,3")]
    [InlineData("Score", "gt", "10", "2,3,4")]
    [InlineData("Score", ">=", "30", "3")]
    [InlineData("Score", "less than", "20", "1")]
    [InlineData("Score", "lte", "20", "1,2,4")]
    [InlineData("Name", "lt", "c", "1,2")]
    [InlineData("Name", "contains", "ET", "2")]
    [InlineData("Name", "starts with", "g", "3")]
    [InlineData("Name", "EndsWith", "HA", "1")]
    [InlineData("Score", "in", "10,30", "1,3")]
    [InlineData("Score", "nin", "10,30", "2,4")]
    [InlineData("Name", "in", "beta,Gamma", "2,3")]
    [InlineData("Rank", "eq", "", "1")]
    public async Task Each_operator_filters_rows(string field, string op, string value, string expected)
        => Assert.Equal(expected, await Ids(Set("AND", Rule(field, op, value))));

    /// <summary>
    /// Scores are 10,20,30,20. "gt 10" holds for rows 2,3,4 and "lt 30" for rows 1,2,4. XOR keeps
    /// 1,3. NAnd keeps only 3, the rows where the first rule holds and the second does not. xnor
    /// keeps 2,4, where both rules agree. An unknown condition gives the AND result. Condition
    /// names ignore case.
    /// </summary>
    [Theory]
    [InlineData("OR", "eq", "10", "eq", "30", "1,3")]
    [InlineData("NOR", "eq", "10", "eq", "30", "1,2,4")]
    [InlineData("XOR", "gt", "10", "lt", "30", "1,3")]
    [InlineData("NAnd", "gt", "10", "lt", "30", "3")]
    [InlineData("xnor", "gt", "10", "lt", "30", "2,4")]
    [InlineData("unknown", "gt", "10", "lt", "30", "2,4")]
    public async Task Rule_set_conditions_combine_rules(string condition, string op1, string v1, string op2, string v2, string expected)
        => Assert.Equal(expected, await Ids(Set(condition, Rule("Score", op1, v1), Rule("Score", op2, v2))));

    [Fact]
    public async Task Nested_sets_formulas_and_v1_filters_merge_and_orders_sort()
    {
        // "Score lte 20" keeps rows 1,2,4. The nested OR keeps "Alpha" (contains "ph") and row 4
        // (Rank 4), so the intersection is 1,4.
        Assert.Equal("1,4", await Ids(Set("AND", Rule("Score", "lte", "20"),
            new FilterRulesValue { RuleSet = Set("OR", Rule("Name", "contains", "ph"), Rule("Rank", "eq", "4")) })));
        // Score * 2 gives 20,40,60,40, and only 60 is greater than 40.
        Assert.Equal("3", await Ids(Set("AND", Rule("", "gt", "40", fieldExpr: "x.Score * 2"))));
        // Row 1's null Rank fails the comparison. For the other rows, Rank 2,3,4 is less than
        // Score 20,30,20.
        Assert.Equal("2,3,4", await Ids(Set("AND", Rule("Rank", "lt", "", valueExpr: "x.Score"))));

        // V1 map filters (here "ne") are ANDed with the V3 rule set.
        Assert.Equal("1,3", await Ids(Set("AND", Rule("Name", "contains", "a")),
            r => r.Filters.Add("Score", new CommonPropFilterItemDto { ConOp = CommonCondOpValue.Ne, Value = "20" })));

        // Score descending puts 30 first. The tie at 20 is broken by Name ascending, so "beta"
        // comes before "delta": 3,2,4,1.
        Assert.Equal("3,2,4,1", await Ids(null, r => r.Orders.Add(new Dictionary<string, CommonPropOrderValue>
            { ["Score"] = CommonPropOrderValue.Desc, ["Name"] = CommonPropOrderValue.Asec })));
        // The unknown property "nope" is skipped rather than failing, and the sort falls back to
        // Id descending.
        Assert.Equal("4,3,2,1", await Ids(null, r => r.Orders.Add(new Dictionary<string, CommonPropOrderValue>
            { ["nope"] = CommonPropOrderValue.Asec, ["Id"] = CommonPropOrderValue.Desc })));
    }

    [Fact]
    public async Task Properties_of_other_types_compare_without_narrowing_or_throwing()
    {
        // int against long?: a null or a value past int's range matches nothing.
        Assert.Equal("1,4", await Ids(Set("AND", Rule("Score", "eq", "", valueExpr: "x.Big"))));
        // enum against string: the enum's name is compared.
        Assert.Equal("1", await Ids(Set("AND", Rule("Kind", "eq", "", valueExpr: "x.Name"))));
    }

    [Theory]
    [InlineData("Name", "in", "beta", "2")]
    [InlineData("Score", "in", "20", "2,4")]
    [InlineData("Name", "contains", "ET", "2")]
    [InlineData("Name", "sw", "G", "3")]
    [InlineData("Name", "!e", "HA", "2,3,4")]
    public void Value_expression_filters_take_the_whole_value_and_ignore_case(string field, string op, string value, string expected)
    {
        // The internal builder is found by name through reflection. Renaming the type or the
        // method makes the null-forgiving dereference throw at run time.
        var makeComparison = typeof(LookupProjectionExtensions).Assembly
            .GetType("BuildingBlocks.Core.Linq.BBPredicateBuilder")!.GetMethod("MakeComparisonV2")!;
        var x = Expression.Parameter(typeof(Item), "x");
        // The arguments go in the order property, constant value, operator.
        var body = (Expression)makeComparison.Invoke(null, [Expression.Property(x, field), Expression.Constant(value), op])!;
        var filter = Expression.Lambda<Func<Item, bool>>(body, x);
        Assert.Equal(expected, string.Join(",", _store.GetQuery().Where(filter).Select(i => i.Id)));
    }

    [Fact]
    public void Lookup_projection_takes_the_default_text_from_the_id_selector()
    {
        // With only an id selector, Text falls back to that same value, so Key 7 gives "7" for
        // both.
        var lookup = LookupProjectionExtensions.BuildLookupProjection<Keyed>(idSelector: x => x.Key).Compile()(new Keyed { Key = 7 });
        Assert.Equal(("7", "7"), (lookup.Text, lookup.Id));
    }

    [Fact]
    public async Task Lookup_projection_fills_text_code_kv_and_blanks_nulls()
    {
        // "Score lte 20" keeps rows 1,2,4.
        var reply = await _store.LookupGetAllAsync(new CommonGetAllReqDto { FiltersV3 = Set("AND", Rule("Score", "lte", "20")) });
        var lookups = reply.Data.Items.ToDictionary(i => i.Id);
        Assert.Equal(("Alpha", "R1", "red"), (lookups["1"].Text, lookups["1"].Code, lookups["1"].Kv["Tag"]));
        // Row 2's null Ref gives a null Code, and its empty Tag adds no Kv entry.
        Assert.Equal(("beta", null, 0), (lookups["2"].Text, lookups["2"].Code, lookups["2"].Kv.Count));

        // The first selector gives Text and the second gives Id. Code stays null because Ref is
        // not set.
        var bySelectors = LookupProjectionExtensions.BuildLookupProjection<Item>(x => x.Name.ToUpper(), x => x.Score).Compile();
        var lookup = bySelectors(new Item { Name = "beta", Score = 20 });
        Assert.Equal(("BETA", "20", null), (lookup.Text, lookup.Id, lookup.Code));
    }
}
