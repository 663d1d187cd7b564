/*
 * The six states a queue item can hold. The store's claim, complete, fail, cancel and requeue
 * methods act on these states.
 */
using App.Grpc.Protobuf.Common.v1.DTO;

namespace BuildingBlocks.CommonQueueStores.Models;

public enum CommonQueueItemState
{
    Pending, // queued
    Processing, // running
    Completed, // processed
    Failed, // failed
    Canceled,
    Skipped
}
