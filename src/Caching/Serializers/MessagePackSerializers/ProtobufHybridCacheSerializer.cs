/*
 * Serializes hybrid cache entries of Protocol Buffers message type T, writing the message's binary
 * encoding and parsing it back with the type's generated static parser.
 */
using System.Buffers;
using System.Reflection;
using Google.Protobuf;
using Microsoft.Extensions.Caching.Hybrid;

namespace BuildingBlocks.Caching.Serializers.MessagePackSerializers;

public class ProtobufHybridCacheSerializer<T> : IHybridCacheSerializer<T> where T : IMessage<T>, IMessage
{
    public ProtobufHybridCacheSerializer()
    {
    }

    public T Deserialize(ReadOnlySequence<byte> source)
    {
        MessageParser<T> parser;
        // The parser is looked up by reflection on every call; a message type without a public
        // static Parser property of type MessageParser<T> raises InvalidOperationException.
        var parserProp = typeof(T).GetProperty("Parser", BindingFlags.Public | BindingFlags.Static);
        if (parserProp != null && typeof(MessageParser<T>).IsAssignableFrom(parserProp.PropertyType))
        {
            parser = (MessageParser<T>)parserProp.GetValue(null)!;
        }
        else
        {
            throw new InvalidOperationException($"Type '{typeof(T).FullName}' does not expose a public static 'Parser' property returning MessageParser<{typeof(T).Name}>.");
        }
        return parser.ParseFrom(source);
    }

    public void Serialize(T value, IBufferWriter<byte> target)
    {
        // A null value writes no bytes to the target.
        if (value != null)
        {
            var bytes = value.ToByteArray();
            target.Write(bytes);
        }
    }
}
