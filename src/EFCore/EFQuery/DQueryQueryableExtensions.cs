using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.Reflection;
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.Core.Model;
using Google.Protobuf.WellKnownTypes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BuildingBlocks.EFCore.EFQuery;

public static class DQueryQueryableExtensions
{
    /// <summary>
    /// The given orders; without any, by Id, so that pages are stable.
    /// </summary>
    public static IQueryable<TEntity> ApplyOrders<TEntity, TId>(this IQueryable<TEntity> source,
        IDictionary<string, CommonPropOrderValue> orders, ILogger logger) where TEntity : Aggregate<TId>
        => orders.Count == 0 ? source.OrderBy(e => e.Id) : source.ApplyOrders(orders, logger);

    /// <summary>
    /// The grouped rows of a dynamic query: "groupBy" maps key columns to formulas over the first
    /// "let" variable, "expression" maps output columns to formulas over each group (Key.column,
    /// Count(), Sum(field), Average(field), Min(field), Max(field)). Null when the selector has no
    /// known entity, no key or no column.
    /// </summary>
    public static IQueryable<object>? CreateGroupByExpression(this IDbContext context, Struct selector, FilterRuleSet? filters)
    {
        Dictionary<string, string> Strings(string key) => selector.Fields.TryGetValue(key, out var value) && value.StructValue is { } s
            ? s.Fields.Where(f => f.Value.KindCase == Value.KindOneofCase.StringValue).ToDictionary(f => f.Key, f => f.Value.StringValue)
            : [];

        var let = Strings("let").GetLetVariable();
        var (keys, columns) = (Strings("groupBy"), Strings("expression"));
        if (let.Count == 0 || keys.Count == 0 || columns.Count == 0)
            return null;

        return (IQueryable<object>)typeof(DQueryQueryableExtensions)
            .GetMethod(nameof(GroupBy), BindingFlags.NonPublic | BindingFlags.Static)!
            .MakeGenericMethod(let.First().Value.Type)
            .Invoke(null, [context, let.First().Value, keys, columns, filters])!;
    }

    private static IQueryable<object> GroupBy<TEntity>(IDbContext context, ParameterExpression parameter,
        Dictionary<string, string> keys, Dictionary<string, string> columns, FilterRuleSet? filters) where TEntity : class
    {
        static string New(Dictionary<string, string> fields) => "new (" + string.Join(", ", fields.Select(f => $"{f.Value} as {f.Key}")) + ")";

        var source = context.Set<TEntity>().AsNoTracking().ApplyFilters(filters);
        var key = DynamicExpressionParser.ParseLambda([parameter], null, New(keys));
        var grouped = source.Provider.CreateQuery(Expression.Call(typeof(Queryable), nameof(Queryable.GroupBy),
            [typeof(TEntity), key.ReturnType], source.Expression, Expression.Quote(key)));
        var row = DynamicExpressionParser.ParseLambda(grouped.ElementType, null, New(columns));
        return grouped.Provider.CreateQuery<object>(Expression.Call(typeof(Queryable), nameof(Queryable.Select),
            [grouped.ElementType, typeof(object)], grouped.Expression,
            Expression.Quote(Expression.Lambda(Expression.Convert(row.Body, typeof(object)), row.Parameters))));
    }
}
