/*
 * Names the targets a pipeline can be built for (in-memory, EF or MongoDB) and the two severities
 * an issue can have.
 */
using System.Linq.Expressions;

namespace BuildingBlocks.CommonLinq.V1.CommonLinqQueryPipeline;

public enum CommonLinqQueryPipelineTarget
{
    InMemory,
    EntityFramework,
    MongoDb
}

public enum CommonLinqQueryPipelineIssueSeverity
{
    Error,
    Warning
}
