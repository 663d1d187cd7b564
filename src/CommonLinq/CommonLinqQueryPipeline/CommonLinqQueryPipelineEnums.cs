namespace BuildingBlocks.CommonLinq.CommonLinqQueryPipeline;

/// <summary>
/// Logical execution target the pipeline should be compiled for.
/// Keep this enum stable for cross-app contracts, even if some targets are not yet implemented in the receiving runtime.
/// </summary>
public enum CommonLinqQueryPipelineTarget
{
    /// <summary>
    /// Contracts may carry these values across apps, so append new members instead of reordering
    /// them.
    /// </summary>
    InMemory,
    EntityFramework,
    MongoDb
}

/// <summary>
/// Controls the shape returned by the pipeline builder.
/// </summary>
public enum CommonLinqQueryPipelineOutputMode
{
    /// <summary>
    /// Build a runtime type from the selected shape.
    /// Useful when the payload is consumed dynamically on the web.
    /// </summary>
    RuntimeGeneratedType,

    /// <summary>
    /// Return dictionary rows using string keys.
    /// </summary>
    DictionaryRows,

    /// <summary>
    /// Require a statically known C# type.
    /// This is app-specific and typically useful only when the receiving app has the model compiled in.
    /// </summary>
    StronglyTyped
}
