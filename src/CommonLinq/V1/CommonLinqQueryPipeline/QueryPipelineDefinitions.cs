/*
 * Join kinds and aggregate operators for query pipelines. JsonStringEnumConverter makes both
 * serialize as their names, such as "Left" or "CountDistinct", rather than as numbers.
 */
using System.Text.Json.Serialization;

namespace BuildingBlocks.CommonLinq.V1.CommonLinqQueryPipeline;

[JsonConverter(typeof(JsonStringEnumConverter<QueryJoinKind>))]
public enum QueryJoinKind
{
    Inner,
    Left
}

[JsonConverter(typeof(JsonStringEnumConverter<QueryAggregateOp>))]
public enum QueryAggregateOp
{
    Count,
    CountDistinct,
    Sum,
    Avg,
    Min,
    Max,
    StringAgg,
    StDev,
    StDevP,
    Var,
    VarP,
    ChecksumAgg,
}
