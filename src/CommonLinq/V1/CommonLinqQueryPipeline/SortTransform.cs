/*
 * Sort step listing its fields in order, each ascending unless Descending is set.
 */
using System.Text.Json.Serialization;

namespace BuildingBlocks.CommonLinq.V1.CommonLinqQueryPipeline;
public sealed record SortTransform : QueryTransformDefinition {
    public List<QuerySortField> Fields { get; init; } = [];
}

public sealed record QuerySortField {
    public required string Field { get; init; }
    public bool Descending { get; init; }
}
