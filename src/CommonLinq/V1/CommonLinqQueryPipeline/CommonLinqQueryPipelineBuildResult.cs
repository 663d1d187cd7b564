using System.Linq.Expressions;

namespace BuildingBlocks.CommonLinq.V1.CommonLinqQueryPipeline;

public sealed record CommonLinqQueryPipelineIssue(
    string Code,
    string Message,
    string? DatasetId = null,
    int? TransformIndex = null,
    CommonLinqQueryPipelineIssueSeverity Severity = CommonLinqQueryPipelineIssueSeverity.Error);

public sealed record CommonLinqQueryPipelineRoot(string DatasetId, Type ElementType);

public sealed record CommonLinqQueryPipelineCheckResult
{
    public IReadOnlyList<CommonLinqQueryPipelineIssue> Issues { get; init; } = [];
    /// <summary>
    /// True when Issues is empty or holds only non-Error entries. One Error blocks the build.
    /// </summary>
    public bool CanBuild => Issues.All(i => i.Severity != CommonLinqQueryPipelineIssueSeverity.Error);
}

public sealed record CommonLinqQueryPipelineBuildResult
{
    public required LambdaExpression Expression { get; init { field = value; _compiled = null; } }
    public required LambdaExpression CountExpression { get; init { field = value; _compiledCount = null; } }
    public required IReadOnlyList<CommonLinqQueryPipelineRoot> Roots { get; init; }
    public required Type OutputElementType { get; init; }
    public required IReadOnlyList<string> OutputDimensions { get; init; }
    public bool IsSingleRow { get; init; }
    public IReadOnlyList<CommonLinqQueryPipelineIssue> Warnings { get; init; } = [];

    private Delegate? _compiled;
    private Delegate? _compiledCount;

    /// <summary>
    /// Concurrent first calls may each compile, but only one delegate is stored and every caller
    /// gets that one. A `with` copy also copies the cached delegates, but setting an expression
    /// drops its cached delegate, so a copy with a changed expression compiles its own.
    /// </summary>
    public Delegate Compile() => LazyInitializer.EnsureInitialized(ref _compiled, () => Expression.Compile());
    public Delegate CompileCount() => LazyInitializer.EnsureInitialized(ref _compiledCount, () => CountExpression.Compile());
}
