/*
 * Turns a protobuf Struct into a dictionary of plain values, recursing into nested structs and
 * lists. Strings stay strings, every number becomes a double and booleans become bool. Nested
 * structs become dictionaries and lists become List<object?>. Null values and unset kinds become
 * null.
 */
using Google.Protobuf.WellKnownTypes;

namespace BuildingBlocks.UtilsExtensions;

public static class GrpcStructExtensions
{
    public static Dictionary<string, object?> GrpcStructToDictionary(this Struct s)
        => s.Fields.ToDictionary(f => f.Key, f => ToObject(f.Value));

    private static object? ToObject(Value value) => value.KindCase switch
    {
        Value.KindOneofCase.StringValue => value.StringValue,
        Value.KindOneofCase.NumberValue => value.NumberValue,
        Value.KindOneofCase.BoolValue => value.BoolValue,
        Value.KindOneofCase.StructValue => value.StructValue.GrpcStructToDictionary(),
        Value.KindOneofCase.ListValue => value.ListValue.Values.Select(ToObject).ToList(),
        _ => null
    };
}
