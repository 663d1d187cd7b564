/*
 * Declares join kinds, written to JSON as names, plus issue severities, which lack that converter.
 */
using System.Text.Json.Serialization;

namespace BuildingBlocks.CommonLinq.CommonLinqQueryPipeline;

[JsonConverter(typeof(JsonStringEnumConverter<QueryJoinKind>))]
public enum QueryJoinKind
{
    Inner,
    Left
}

public enum CommonLinqQueryPipelineIssueSeverity
{
    Error,
    Warning
}
