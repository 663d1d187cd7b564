// Stand-in for a MongoDB server, written for this project's tests: the wire protocol.
// Each connection opens with a legacy OP_QUERY command (answered by OP_REPLY); all later messages are OP_MSG.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace MongoStandIn;

sealed class WireServer(int port, CommandHandler handler)
{
    const int OpReply = 1, OpQuery = 2004, OpMsg = 2013;
    int _nextRequestId, _nextConnectionId;

    public async Task RunAsync()
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"MongoStandIn listening on 127.0.0.1:{port}");
        while (true)
        {
            var client = await listener.AcceptTcpClientAsync();
            var connectionId = Interlocked.Increment(ref _nextConnectionId);
            _ = Task.Run(() => ServeAsync(client, connectionId));
        }
    }

    async Task ServeAsync(TcpClient client, int connectionId)
    {
        using var _ = client;
        client.NoDelay = true;
        var stream = client.GetStream();
        var header = new byte[16];
        try
        {
            while (await ReadExactAsync(stream, header))
            {
                var length = BinaryPrimitives.ReadInt32LittleEndian(header);
                var requestId = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
                var opCode = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(12));
                var body = new byte[length - 16];
                if (!await ReadExactAsync(stream, body)) return;
                // Only OP_QUERY and OP_MSG are read. Any other opcode, OP_COMPRESSED included,
                // prints its message and closes the connection. A MongoDB server also accepts
                // compressed messages that the client negotiated.
                byte[]? reply = opCode switch
                {
                    OpQuery => HandleQuery(body, requestId, connectionId),
                    OpMsg => HandleMsg(body, requestId, connectionId),
                    _ => throw new InvalidDataException($"unsupported opCode {opCode}")
                };
                if (reply != null) await stream.WriteAsync(reply);
            }
        }
        catch (Exception e) when (e is IOException or SocketException or InvalidDataException)
        {
            if (e is InvalidDataException) Console.Error.WriteLine(e.Message);
        }
    }

    static async Task<bool> ReadExactAsync(NetworkStream stream, byte[] buffer)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            var n = await stream.ReadAsync(buffer.AsMemory(read));
            if (n == 0) return false;
            read += n;
        }
        return true;
    }

    // OP_QUERY: flags, cstring "db.$cmd", skip, return, query document.
    byte[] HandleQuery(byte[] body, int requestId, int connectionId)
    {
        var pos = 4;
        var fullName = ReadCString(body, ref pos);
        pos += 8;
        var command = ReadDocument(body, ref pos);
        if (command.ElementCount > 0 && command.GetElement(0).Name == "$query") command = command[0].AsBsonDocument;
        var db = fullName.EndsWith(".$cmd") ? fullName[..^5] : fullName;
        var replyDoc = handler.Execute(db, command, connectionId).ToBson();
        var reply = new byte[16 + 20 + replyDoc.Length];
        WriteHeader(reply, requestId, OpReply);
        BinaryPrimitives.WriteInt32LittleEndian(reply.AsSpan(16), 8); // AwaitCapable
        BinaryPrimitives.WriteInt32LittleEndian(reply.AsSpan(32), 1); // numberReturned (cursorId and startingFrom stay 0)
        replyDoc.CopyTo(reply, 36);
        return reply;
    }

    // OP_MSG: flagBits, a kind-0 body section and kind-1 document sequences, then an optional checksum.
    byte[]? HandleMsg(byte[] body, int requestId, int connectionId)
    {
        var flags = BinaryPrimitives.ReadUInt32LittleEndian(body);
        // A set checksumPresent bit only trims the four trailing bytes, and the CRC-32C is never
        // checked here. A MongoDB server rejects a message whose checksum does not match.
        var end = body.Length - ((flags & 1) != 0 ? 4 : 0);
        var pos = 4;
        BsonDocument? command = null;
        var sequences = new List<(string Name, BsonArray Docs)>();
        while (pos < end)
        {
            var kind = body[pos++];
            if (kind == 0)
            {
                command = ReadDocument(body, ref pos);
            }
            else
            {
                var sectionEnd = pos + BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(pos));
                pos += 4;
                var name = ReadCString(body, ref pos);
                var docs = new BsonArray();
                while (pos < sectionEnd) docs.Add(ReadDocument(body, ref pos));
                sequences.Add((name, docs));
            }
        }
        if (command == null) throw new InvalidDataException("OP_MSG without a body section");
        foreach (var (name, docs) in sequences) command[name] = docs;
        var db = command.GetValue("$db", "admin").AsString;
        var replyDoc = handler.Execute(db, command, connectionId).ToBson();
        if ((flags & 2) != 0) return null; // moreToCome: the client expects no answer
        var reply = new byte[16 + 5 + replyDoc.Length];
        WriteHeader(reply, requestId, OpMsg);
        replyDoc.CopyTo(reply, 21); // flagBits 0, section kind 0
        return reply;
    }

    void WriteHeader(byte[] message, int responseTo, int opCode)
    {
        BinaryPrimitives.WriteInt32LittleEndian(message, message.Length);
        BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(4), Interlocked.Increment(ref _nextRequestId));
        BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(8), responseTo);
        BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(12), opCode);
    }

    static string ReadCString(byte[] data, ref int pos)
    {
        var zero = Array.IndexOf(data, (byte)0, pos);
        var s = Encoding.UTF8.GetString(data, pos, zero - pos);
        pos = zero + 1;
        return s;
    }

    static BsonDocument ReadDocument(byte[] data, ref int pos)
    {
        var size = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(pos));
        using var ms = new MemoryStream(data, pos, size);
        pos += size;
        return BsonSerializer.Deserialize<BsonDocument>(ms);
    }
}
