using System.Linq.Expressions;
using System.Text.Json.Serialization;

namespace BuildingBlocks.CommonLinq.V1.CommonLinqQueryPipeline;
public sealed record FilterPredicateTransform : QueryTransformDefinition {
    /// <summary>
    /// Filter expression converted to IQueryable filter expression.
    /// </summary>
    public required Expression Predicate { get; init; }
}
