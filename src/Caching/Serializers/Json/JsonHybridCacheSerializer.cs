/*
 * Serializes hybrid cache entries of type T to and from UTF-8 JSON with System.Text.Json, writing
 * the type name to the console on every call and the whole payload on reads.
 */
using System.Buffers;
using System.Text.Json;
using Microsoft.Extensions.Caching.Hybrid;

namespace BuildingBlocks.Caching.Serializers.Json;

public class JsonHybridCacheSerializer<T> : IHybridCacheSerializer<T>
{
    private readonly JsonSerializerOptions _options;

    public JsonHybridCacheSerializer(JsonSerializerOptions? options = null)
    {
        // Options from the caller replace these defaults entirely; the defaults match property
        // names case-insensitively, write compact output and allow nesting up to 64 levels.
        _options = options ?? new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            WriteIndented = false,
            MaxDepth = 64
        };
    }

    public T Deserialize(ReadOnlySequence<byte> source)
    {
        Console.WriteLine($"JSON Deserialize {typeof(T).Name}"); // Debug: Output the type being deserialized
        // ToArray copies the whole sequence to build the logged string, while the reader below
        // parses the original sequence.
        var jsonString = System.Text.Encoding.UTF8.GetString(source.ToArray());
        Console.WriteLine($"[HybridCache Debug] Deserializing JSON: {jsonString}");
        var reader = new Utf8JsonReader(source);
        return JsonSerializer.Deserialize<T>(ref reader, _options);
    }

    public void Serialize(T value, IBufferWriter<byte> target)
    {
        Console.WriteLine($"JSON Serialize {typeof(T).Name}"); // Debug: Output the type being serialized
        using var writer = new Utf8JsonWriter(target);
        JsonSerializer.Serialize(writer, value, _options);
    }
}
