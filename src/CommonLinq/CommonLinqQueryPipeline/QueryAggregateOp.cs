/*
 * Lists the aggregate operations; the converter attribute writes them to JSON as member names
 * rather than numbers.
 */
using System.Text.Json.Serialization;

namespace BuildingBlocks.CommonLinq.CommonLinqQueryPipeline;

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
    ChecksumAgg
}
