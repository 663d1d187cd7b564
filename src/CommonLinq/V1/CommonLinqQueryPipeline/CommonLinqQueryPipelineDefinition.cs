using System.Linq.Expressions;
using System.Text.Json.Serialization;

namespace BuildingBlocks.CommonLinq.V1.CommonLinqQueryPipeline;
public sealed record QueryDatasetDefinition {
    public required string Id { get; init; }

    /// <summary>
    /// Root source for DTO input. Resolved from sources list pass to <see cref="ICommonLinqQueryPipeline" />.
    /// </summary>
    public string FromSource { get; set; }

    /// <summary>
    /// Reference to another dataset (must appear earlier or pipeline handles dependency order).
    /// </summary>
    public string FromDatasetId { get; set; }

    public int? FromDatasetTransformResult { get; init; }

    /// <summary>
    /// Dot-separated paths for grouping, e.g. ["isActive", "status", "qualification.name"].
    /// </summary>
    public List<string> Dimensions { get; init; } = [];

    /// <summary>
    /// Ordered transform chain applied after group (or FromDataset).
    /// </summary>
    public List<QueryTransformDefinition> Transforms { get; init; } = [];
}

public sealed record CommonLinqQueryPipelineDefinition {
    public string Name { get; init; }

    public List<QueryDatasetDefinition> Datasets { get; init; } = [];

    /// <summary>
    /// Dataset to return. Defaults to last entry in <see cref="Datasets"/> list.
    /// </summary>
    public string OutputDatasetId { get; init; }

    /// <summary>
    /// If single dataset is selected from query then selected result must be specified
    /// pipeline may output multiple roots for merge
    /// </summary>
    public int? OutputDatasetTransformResult { get; init; }

    /// <summary>
    /// Named filter parameters, e.g. fromDateUnix, toDateUnix (for filter).
    /// </summary>
    public Dictionary<string, ParameterExpression> Parameters { get; init; } = [];

    /// <summary>
    /// Named filter constants, e.g. constant tolerance amount (for filter).
    /// </summary>
    public Dictionary<string, object> Constants { get; init; } = [];
}
