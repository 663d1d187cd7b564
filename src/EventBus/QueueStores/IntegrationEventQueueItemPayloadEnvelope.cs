/*
 * Queue-item payload that carries a serialized integration event under the type name
 * "integration-events". Failure details and timers stay in memory and reach the queue store only
 * through the two interface methods.
 */
using System.Collections.Generic;
using BuildingBlocks.CommonQueueStores.Models;
using BuildingBlocks.ServiceContracts.CommonQueueStores.Payload;
using MongoDB.Bson.Serialization.Attributes;

namespace BuildingBlocks.EventBus.QueueStores;

[CommonQueueItemPayload(PAYLOAD_TYPE_NAME)]
public class IntegrationEventQueueItemPayloadEnvelope : IHasCommonQueueItemAttemptProperties, IHasCommonQueueItemTimers
{
    public const string PAYLOAD_TYPE_NAME = "integration-events";
    public bool IsInbox { get; set; }
    public string EventName { get; set; } = default!;
    public string EventCLRType { get; set; } = default!;
    public string Message { get; set; } = default!;
    public string? EventId { get; set; }


    /// <summary>
    /// BsonIgnore keeps these three members out of the stored payload document.
    /// </summary>
    [BsonIgnore] public string? FailureReason { get; set; }
    [BsonIgnore] public Dictionary<string, object> Properties { get; set; } = new();

    [BsonIgnore] public List<CommonQueueItemTimerTracker> TimerTrackers { get; set; } = new();

    public List<CommonQueueItemTimerTracker> CommonQueueItemTimerTrackers()
    {
        return TimerTrackers;
    }

    public Dictionary<string, object> GetAttemptProperties()
    {
        // Copies Properties and adds FailureReason under its own name. The initializer uses Add,
        // so it throws if Properties already holds a "FailureReason" key.
        return new Dictionary<string, object>(Properties) {{nameof(FailureReason), FailureReason!},};
    }
}
