namespace BuildingBlocks.CommonLinq.V1.CommonLinqQueryPipeline;

/// <summary>
/// Controls how the query pipeline should optimize for provider compatibility
/// and runtime performance.
///
/// DisableCache:
/// Useful during heavy debugging where cached query shape could hide changes.
/// Normally should remain false.
///
/// OutputMode:
/// Determines whether aggregation/projection operations use dynamic projections
/// or strongly typed anonymous/CLR type outputs.
/// </summary>
public sealed record CommonLinqQueryPipelineBuildOptions
{
    /// <summary>
    /// Determines how projections and aggregations are constructed.
    ///
    /// StronglyTyped:
    /// Uses actual CLR member access and anonymous/strongly-typed expressions.
    ///
    /// Dynamic:
    /// Uses string-based dynamic expression access.
    /// </summary>
    public CommonLinqQueryPipelineOutputMode OutputMode { get; set; }

    /// <summary>
    /// Final projection target type when StronglyTyped mode is required.
    /// </summary>
    public Type? OutputType { get; set; }

    /// <summary>
    /// Disables expression caching.
    ///
    /// This is primarily useful for:
    /// - stress testing
    /// - debugging generated expressions
    /// - demonstrating uncached performance cost
    /// </summary>
    public bool DisableCache { get; set; }
}
