/*
 * Pipeline filter step holding a rule set, which JSON handles through a dedicated converter.
 */
using App.Grpc.Protobuf.Common.v1.DTO;

using System.Linq.Expressions;
using System.Text.Json.Serialization;

namespace BuildingBlocks.CommonLinq.V1.CommonLinqQueryPipeline;
public sealed record FilterTransform : QueryTransformDefinition {
    [JsonConverter(typeof(FilterRuleSetJsonConverter))]
    public required FilterRuleSet Filter { get; init; }
}
