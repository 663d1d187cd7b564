/*
 * Transform definition record whose OrDefault flag is true unless a caller sets it false.
 */
namespace BuildingBlocks.CommonLinq.V1.CommonLinqQueryPipeline;

public sealed record FirstTransform : QueryTransformDefinition
{
    public bool OrDefault { get; set; } = true;
}
