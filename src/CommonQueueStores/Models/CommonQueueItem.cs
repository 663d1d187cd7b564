/*
 * Models a queue entry persisted in MongoDB in two forms: a generic one holding a typed payload,
 * and a non-generic one holding the payload as a BsonDocument with its type name and metadata. The
 * non-generic item rebuilds a payload envelope from those three fields in order to deserialize,
 * and checks whether a CLR type matches the stored type name. Both carry queue lineage ids,
 * lifecycle state and timestamps, lock owner, attempts, retry and parent-dependency counters, and
 * a version number. A statistics record holds per-state counts and a total.
 */
using BuildingBlocks.CommonQueueStores.Payload;
using BuildingBlocks.Grpcs;
using BuildingBlocks.NoSql.Services;
using BuildingBlocks.ServiceContracts.CommonQueueStores.Payload;
using BuildingBlocks.Web;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace BuildingBlocks.CommonQueueStores.Models;

public sealed class CommonQueueItem<TPayload> : IHasIdProp<string>, ICustomGrpcResponseData
    where TPayload : class
{
    /// <summary>
    /// Stored as a BSON ObjectId but exposed to code as a string.
    /// </summary>
    [BsonId]
    [BsonRepresentation(BsonType.ObjectId)]
    public string Id { get; set; } = string.Empty;

    public required string QueueId { get; set; }
    public required string RootQueueId { get; set; }
    public string? ParentQueueId { get; set; }

    public required TPayload Payload { get; set; }
    public required string PayloadTypeName { get; set; }
    public Dictionary<string, string> PayloadMetadata { get; set; } = new();

    public CommonQueueItemState State { get; set; } = CommonQueueItemState.Pending;

    /// <summary>
    /// Defaults to the UTC time at which the instance is created.
    /// </summary>
    public DateTime EnqueuedAt { get; set; } = DateTime.UtcNow;

    public DateTime? ProcessingStartedAt { get; set; }

    public DateTime? CompletedAt { get; set; }

    public DateTime? CanceledAt { get; set; }

    public DateTime? ExpiresAt { get; set; }

    public string? LockId { get; set; }
    public string? LockedByWorker { get; set; }

    public List<CommonQueueAttempt> Attempts { get; set; } = [];

    public int RetryCount { get; set; }
    public int ParentDependencyRequeueCount { get; set; }
    public bool WaitingForParentDependency { get; set; }
    /// <summary>
    /// Defaults to 10 here, while the non-generic item defaults to 100.
    /// </summary>
    public int MaxParentDependencyRequeues { get; set; } = 10;

    public long Version { get; set; } = 1;
    public string? LastError { get; set; }
}

public sealed class CommonQueueItem : IHasIdProp<string>, ICustomGrpcResponseData
{
    [BsonId]
    [BsonRepresentation(BsonType.ObjectId)]
    public string Id { get; set; } = string.Empty;

    public required string QueueId { get; set; }
    public required string RootQueueId { get; set; }
    public string? ParentQueueId { get; set; }

    public required BsonDocument Payload { get; set; }
    public required string PayloadTypeName { get; set; }
    public Dictionary<string, string> PayloadMetadata { get; set; } = new();

    public CommonQueueItemState State { get; set; } = CommonQueueItemState.Pending;

    /// <summary>
    /// Stored values come back with UTC kind when read.
    /// </summary>
    [BsonDateTimeOptions(Kind = DateTimeKind.Utc)]
    public DateTime EnqueuedAt { get; set; } = DateTime.UtcNow;

    [BsonDateTimeOptions(Kind = DateTimeKind.Utc)]
    public DateTime? ProcessingStartedAt { get; set; }

    [BsonDateTimeOptions(Kind = DateTimeKind.Utc)]
    public DateTime? CompletedAt { get; set; }

    [BsonDateTimeOptions(Kind = DateTimeKind.Utc)]
    public DateTime? CanceledAt { get; set; }

    [BsonDateTimeOptions(Kind = DateTimeKind.Utc)]
    public DateTime? ExpiresAt { get; set; }

    public string? LockId { get; set; }
    public string? LockedByWorker { get; set; }

    public List<CommonQueueAttempt> Attempts { get; set; } = [];

    public int RetryCount { get; set; }
    public int ParentDependencyRequeueCount { get; set; }
    public bool WaitingForParentDependency { get; set; }
    public int MaxParentDependencyRequeues { get; set; } = 100;

    public long Version { get; set; } = 1;
    public string? LastError { get; set; }

    /// <summary>
    /// Wraps the stored fields into an envelope and lets the envelope do the deserialization into
    /// T.
    /// </summary>
    public T DeserializePayload<T>()
        where T : class =>
        GetPayloadEnvelope()
            .Deserialize<T>();

    public CommonQueuePayloadEnvelope GetPayloadEnvelope() =>
        new()
        {
            TypeName = PayloadTypeName,
            Data = Payload,
            Metadata = PayloadMetadata
        };

    /// <summary>
    /// True when T's CommonQueueItemPayloadAttribute name equals PayloadTypeName, or when T's
    /// assembly-qualified name does; a type without the attribute can match only by its
    /// assembly-qualified name.
    /// </summary>
    public bool MatchPayloadType<T>()
    {
        var currentType = typeof(T);

        var attr =
            (CommonQueueItemPayloadAttribute?)Attribute.GetCustomAttribute(
                currentType,
                typeof(CommonQueueItemPayloadAttribute));

        return attr?.PayloadTypeName == PayloadTypeName || currentType.AssemblyQualifiedName == PayloadTypeName;
    }
}

/// <summary>
/// Per-state counts; Total is supplied as its own value rather than summed here.
/// </summary>
public sealed record CommonQueueStatistics(
    long Pending,
    long Processing,
    long Completed,
    long Failed,
    long Canceled,
    long Skipped,
    long Total);
