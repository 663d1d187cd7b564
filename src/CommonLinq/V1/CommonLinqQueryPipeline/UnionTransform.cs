/*
 * Transform definition record; callers must set DatasetId when creating it, and Distinct starts
 * false.
 */
namespace BuildingBlocks.CommonLinq.V1.CommonLinqQueryPipeline;

public sealed record UnionTransform : QueryTransformDefinition
{
    public required string DatasetId { get; set; }
    public bool Distinct { get; set; }
}
