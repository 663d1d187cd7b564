using System.Linq.Expressions;
using BuildingBlocks.CommonLinq.V1.CommonLinqQueryPipeline;

namespace BuildingBlocks.CommonLinq.CommonLinqQueryPipeline;

/// <summary>
///   IBuiltInTransformHandler is the internal contract for handling built-in transforms.
///   It allows the pipeline to treat built-in transforms uniformly.
/// </summary>
internal interface IBuiltInTransformHandler
{
    /// <summary>
    /// Check returns issues instead of throwing, so errors and warnings can be collected across
    /// every stage.
    /// </summary>
    IEnumerable<CommonLinqQueryPipelineIssue> Check(QueryTransformDefinition transform, ICommonLinqQueryPipelineStageContext context);

    Expression Build(QueryTransformDefinition transform, ICommonLinqQueryPipelineStageContext context);
}
