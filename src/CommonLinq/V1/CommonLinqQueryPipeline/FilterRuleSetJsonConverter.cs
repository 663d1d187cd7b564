using System.Text.Json;
using System.Text.Json.Serialization;
using App.Grpc.Protobuf.Common.v1.DTO;
using Google.Protobuf;

namespace BuildingBlocks.CommonLinq.V1.CommonLinqQueryPipeline;

/// <summary>
/// Reads and writes a <see cref="FilterRuleSet"/> in its protobuf JSON form: its get-only <c>Rules</c> and
/// oneof members do not round-trip through System.Text.Json on their own.
/// </summary>
internal sealed class FilterRuleSetJsonConverter : JsonConverter<FilterRuleSet>
{
    public override FilterRuleSet Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var document = JsonDocument.ParseValue(ref reader);
        return JsonParser.Default.Parse<FilterRuleSet>(document.RootElement.GetRawText());
    }

    public override void Write(Utf8JsonWriter writer, FilterRuleSet value, JsonSerializerOptions options)
        => writer.WriteRawValue(JsonFormatter.Default.Format(value));
}
