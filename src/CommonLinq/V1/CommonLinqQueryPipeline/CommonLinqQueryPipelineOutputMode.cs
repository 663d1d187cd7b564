namespace BuildingBlocks.CommonLinq.V1.CommonLinqQueryPipeline;

/// <summary>
/// Strategy used when building dynamic query pipeline expressions.
/// </summary>
public enum CommonLinqQueryPipelineOutputMode
{
    /// <summary>
    /// Builds expressions against the original CLR types.
    /// Useful for in-memory repositories and LINQ providers that support normal member access.
    /// </summary>
    StronglyTyped,

    /// <summary>
    /// Builds projections and filters using dynamic string member access.
    /// Useful for MongoDB-like providers that cannot translate projected CLR objects.
    /// </summary>
    Dynamic
}
