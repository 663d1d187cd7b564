using System.Linq.Expressions;
using BuildingBlocks.CommonLinq.V1.CommonLinqQueryPipeline;

namespace BuildingBlocks.CommonLinq.CommonLinqQueryPipeline;

/// <summary>
/// Contract for handing a transform off to an external app-specific handler.
/// Useful when transform semantics are defined in the shared pipeline contract but implemented differently by each app.
/// </summary>
public interface IQueryTransformHandler
{
    /// <summary>
    /// Kind is matched against CustomTransform.Kind, so each handler's value should be unique among
    /// the handlers registered.
    /// </summary>
    string Kind { get; }

    Task<CommonLinqQueryPipelineCheckResult> CanBuildAsync(
        CustomTransform transform,
        ICommonLinqQueryPipelineStageContext context,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The returned expression takes the place of the current stage expression.
    /// </summary>
    Task<Expression> BuildAsync(
        CustomTransform transform,
        ICommonLinqQueryPipelineStageContext context,
        CancellationToken cancellationToken = default);
}
