/*
 * Carries an optional result payload together with an optional queue item.
 */
using BuildingBlocks.CommonQueueStores.Models;

namespace BuildingBlocks.CommonQueueStores;

public record CommonQueueItemProcessorResponse
{
    public object? Payload { get; set; }
    public CommonQueueItem? Item { get; set; }
}
