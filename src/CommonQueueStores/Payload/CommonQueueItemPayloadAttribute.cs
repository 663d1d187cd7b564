namespace BuildingBlocks.ServiceContracts.CommonQueueStores.Payload;

/// <summary>
/// Names a payload class in the queue; the name is stored with each item and resolved back to the
/// class by the payload type registry.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class CommonQueueItemPayloadAttribute(string payloadTypeName) : Attribute
{
    public string PayloadTypeName { get; } = payloadTypeName;
}
