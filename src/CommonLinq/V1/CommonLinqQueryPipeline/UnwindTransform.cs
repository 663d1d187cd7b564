/*
 * Transform definition record holding one Path string, which callers must set when creating it.
 */
namespace BuildingBlocks.CommonLinq.V1.CommonLinqQueryPipeline;

public sealed record UnwindTransform : QueryTransformDefinition
{
    public required string Path { get; set; }
}
