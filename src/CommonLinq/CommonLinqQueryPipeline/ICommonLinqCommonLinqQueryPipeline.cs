using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using BuildingBlocks.CommonLinq.V1.CommonLinqQueryPipeline;

namespace BuildingBlocks.CommonLinq.CommonLinqQueryPipeline;

/// <summary>
/// Orchestrates query definition validation, lookup/join resolution, custom transform routing, and expression building.
/// Concrete applications provide the runtime infrastructure and source bindings.
/// </summary>
public interface ICommonLinqCommonLinqQueryPipeline
{
    /// <summary>
    /// This reports issues without building, so callers can validate a definition before they
    /// commit to BuildExpressionAsync.
    /// </summary>
    Task<CommonLinqQueryPipelineCheckResult> CanBuildExpressionAsync(
        CommonLinqQueryPipelineDefinition definition,
        ICommonLinqQueryPipelineBuildContext context,
        CommonLinqQueryPipelineBuildOptions? options = null,
        CancellationToken cancellationToken = default
    );

    /// <summary>
    /// Both methods take the same definition, context and options, so a passing check should
    /// describe what this build will accept.
    /// </summary>
    Task<CommonLinqQueryPipelineBuildResult> BuildExpressionAsync(
        CommonLinqQueryPipelineDefinition definition,
        ICommonLinqQueryPipelineBuildContext context,
        CommonLinqQueryPipelineBuildOptions? options = null,
        CancellationToken cancellationToken = default
    );
}
