/*
 * Describes one condition on a field as a field name, an operator and a value, with one static
 * factory per operator. The factories fix the value's shape: the comparison factories take a
 * non-nullable object, Contains takes a string, and In stores its arguments together as the single
 * Value.
 */
namespace BuildingBlocks.NoSql.ElasticSearch.Search;

public sealed record ElasticFilter(string Field, ElasticFilterOperator Operator, object? Value)
{
    public static ElasticFilter Eq(string field, object? value) =>
        new(field, ElasticFilterOperator.Equals, value);

    public static ElasticFilter NotEq(string field, object? value) =>
        new(field, ElasticFilterOperator.NotEquals, value);

    /// <summary>
    /// Value holds the params array itself, so In("status", "a", "b") stores an object?[] of two
    /// entries, and a call with no values stores an empty array.
    /// </summary>
    public static ElasticFilter In(string field, params object?[] values) =>
        new(field, ElasticFilterOperator.In, values);

    public static ElasticFilter Gt(string field, object value) =>
        new(field, ElasticFilterOperator.GreaterThan, value);

    public static ElasticFilter Gte(string field, object value) =>
        new(field, ElasticFilterOperator.GreaterThanOrEqual, value);

    public static ElasticFilter Lt(string field, object value) =>
        new(field, ElasticFilterOperator.LessThan, value);

    public static ElasticFilter Lte(string field, object value) =>
        new(field, ElasticFilterOperator.LessThanOrEqual, value);

    public static ElasticFilter Contains(string field, string value) =>
        new(field, ElasticFilterOperator.Contains, value);
}
