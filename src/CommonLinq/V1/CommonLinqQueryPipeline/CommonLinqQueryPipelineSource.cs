/*
 * Describes one queryable source for the pipeline: its element type plus an optional default
 * query, allowed field names and base filter.
 */
using System.Linq.Expressions;
using App.Grpc.Protobuf.Common.v1.DTO;

namespace BuildingBlocks.CommonLinq.V1.CommonLinqQueryPipeline;

public record CommonLinqQueryPipelineSource(
    Type ElementType,
    IQueryable? DefaultQuery = null,
    IReadOnlySet<string>? AllowedFields = null,
    FilterRuleSet? BaseFilter = null);
