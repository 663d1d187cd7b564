namespace BuildingBlocks.CommonLinq.V1.CommonLinqQueryPipeline;

/// <summary>
/// Strategy used when building dynamic query pipeline expressions.
/// </summary>
public enum CommonLinqQueryPipelineOutputMode
{
    RuntimeGeneratedType,
    DictionaryRows,

    /// <summary>
    /// Builds expressions against the original CLR types.
    /// Useful for in-memory repositories and LINQ providers that support normal member access.
    /// </summary>
    StronglyTyped,

    Raw = RuntimeGeneratedType
}
