/*
 * Defines how a query pipeline definition is checked and then turned into a LINQ expression tree
 * for a build context. The build context carries the target, named sources, services, and an
 * optional alias registry and context service. While building, each stage receives a stage
 * context. It holds the current expression, its element type, the dimensions, and access to other
 * datasets' expressions. Custom transforms go to public handlers, each identified by a Kind
 * string. Built-in transforms use an internal handler that returns issues synchronously.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.Core;

namespace BuildingBlocks.CommonLinq.V1.CommonLinqQueryPipeline;

public interface ICommonLinqQueryPipeline
{
    /// <summary>
    /// The check and build methods take identical arguments. A caller can therefore validate a
    /// definition and then build it with the same inputs.
    /// </summary>
    Task<CommonLinqQueryPipelineCheckResult> CanBuildExpressionAsync(
        CommonLinqQueryPipelineDefinition definition,
        ICommonLinqQueryPipelineBuildContext context,
        CommonLinqQueryPipelineBuildOptions? options = null,
        CancellationToken cancellationToken = default);

    Task<CommonLinqQueryPipelineBuildResult> BuildExpressionAsync(
        CommonLinqQueryPipelineDefinition definition,
        ICommonLinqQueryPipelineBuildContext context,
        CommonLinqQueryPipelineBuildOptions? options = null,
        CancellationToken cancellationToken = default);
}

public interface ICommonLinqQueryPipelineBuildContext
{
    CommonLinqQueryPipelineTarget Target { get; }
    IReadOnlyDictionary<string, CommonLinqQueryPipelineSource> Sources { get; }
    IServiceProvider Services { get; }
    ICommonLinqAliasRegistry? Aliases { get; }
    Core.IContextService? ContextService { get; }
}

/// <summary>
/// Current is the expression built so far, and ElementType is its element type. Later stages extend
/// the expression from here.
/// </summary>
public interface ICommonLinqQueryPipelineStageContext
{
    CommonLinqQueryPipelineDefinition Definition { get; }
    ICommonLinqQueryPipelineBuildContext BuildContext { get; }
    QueryDatasetDefinition Dataset { get; }
    Expression Current { get; }
    Type ElementType { get; }
    IReadOnlyList<string> Dimensions { get; }
    Expression GetDatasetExpression(string datasetId);
    /// <summary>
    /// The current parameter name defaults to "x" unless a caller passes another.
    /// </summary>
    Dictionary<string, ParameterExpression> GetParamsDic(string currentParamName = "x");
    Dictionary<string, Expression> GetConstantsDic();
}

public interface IQueryTransformHandler
{
    string Kind { get; }
    Task<CommonLinqQueryPipelineCheckResult> CanBuildAsync(CustomTransform transform, ICommonLinqQueryPipelineStageContext context, CancellationToken cancellationToken = default);
    Task<Expression> BuildAsync(CustomTransform transform, ICommonLinqQueryPipelineStageContext context, CancellationToken cancellationToken = default);
}

/// <summary>
/// Internal, so built-in handlers come only from this assembly. Its Check returns individual issues
/// rather than a check result.
/// </summary>
internal interface IBuiltInTransformHandler
{
    IEnumerable<CommonLinqQueryPipelineIssue> Check(QueryTransformDefinition transform, ICommonLinqQueryPipelineStageContext context);
    Task<Expression> BuildAsync(QueryTransformDefinition transform, ICommonLinqQueryPipelineStageContext context, CancellationToken cancellationToken = default);
}
