/*
 * Declares the transform records, each deriving from QueryTransformDefinition; they carry settings
 * only and contain no build logic of their own.
 */
using System.ComponentModel.DataAnnotations;
using BuildingBlocks.CommonLinq.V1.CommonLinqQueryPipeline;

namespace BuildingBlocks.CommonLinq.CommonLinqQueryPipeline;

public sealed record DistinctTransform : QueryTransformDefinition
{
    public List<string>? Fields { get; set; }
}
public sealed record CustomTransform : QueryTransformDefinition
{
    public required string Kind { get; set; }
    /// <summary>
    /// Config stays as raw JSON, so its shape is left to whatever reads the matching Kind.
    /// </summary>
    public System.Text.Json.Nodes.JsonNode? Config { get; set; }
}

public sealed record UnionTransform : QueryTransformDefinition
{
    public required string DatasetId { get; set; }
    public bool Distinct { get; set; }
}

public sealed record UnwindTransform : QueryTransformDefinition
{
    public required string Path { get; set; }
}

public sealed record FirstTransform : QueryTransformDefinition
{
    /// <summary>
    /// Defaults to true, so an initializer or JSON payload that omits it still gets true.
    /// </summary>
    public bool OrDefault { get; set; } = true;
}

public sealed record LastTransform : QueryTransformDefinition
{
    public bool OrDefault { get; set; } = true;
}
