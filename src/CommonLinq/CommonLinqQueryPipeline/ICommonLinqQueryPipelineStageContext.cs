using System.Linq.Expressions;
using BuildingBlocks.CommonLinq.V1.CommonLinqQueryPipeline;

namespace BuildingBlocks.CommonLinq.CommonLinqQueryPipeline;

/// <summary>
/// Lightweight view of the current build state plus builder helpers exposed to transform plugins.
/// Keep anything app-specific outside this contract except where the pipeline truly needs generic access.
/// </summary>
public interface ICommonLinqQueryPipelineStageContext
{
    CommonLinqQueryPipelineDefinition Definition { get; }
    ICommonLinqQueryPipelineBuildContext BuildContext { get; }

    QueryDatasetDefinition Dataset { get; }
    /// <summary>
    /// Current is null before the first stage has produced an expression, and ElementType is null
    /// along with it.
    /// </summary>
    Expression? Current { get; }
    Type? ElementType { get; }
    IReadOnlyList<string> Dimensions { get; }

    /// <summary>
    /// Lets a stage such as a union pull in another dataset's expression by its id.
    /// </summary>
    Expression GetDatasetExpression(string datasetId);
}
