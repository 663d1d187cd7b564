using Newtonsoft.Json;
using System;

namespace BuildingBlocks.CommonLinq.V1.CommonLinqQueryPipeline {
    /// <summary>
    /// Step taking the final element; as a record, equality compares OrDefault.
    /// </summary>
    public sealed record LastTransform : QueryTransformDefinition {
        /// <summary>
        /// Return default(TSource) if source is empty; otherwise, throws InvalidOperationException when is null. Default is true.
        /// </summary>
        public bool OrDefault { get; set; } = true;
    }
}
