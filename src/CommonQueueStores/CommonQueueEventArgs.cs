/*
 * Holders for queue item events: a parent item with a discovered child payload, a failed item with
 * its exception, and a processed item. The worker service above reads Item and Exception when it
 * logs.
 */
using BuildingBlocks.CommonQueueStores.Models;
using System;

namespace BuildingBlocks.CommonQueueStores;

public sealed class ChildStepDiscoveryEventArgs : EventArgs
{
    public CommonQueueItem ParentItem { get; }
    public Object Payload { get; }

    public ChildStepDiscoveryEventArgs(CommonQueueItem parentItem, Object payload)
    {
        ParentItem = parentItem;
        Payload = payload;
    }
}

public sealed class CommonQueueItemFailedEventArgs : EventArgs
{
    public CommonQueueItem Item { get; }
    public Object Payload { get; }
    /// <summary>
    /// Every constructor here stores its arguments as given, with no null checks.
    /// </summary>
    public Exception Exception { get; }

    public CommonQueueItemFailedEventArgs(CommonQueueItem item, Object payload, Exception exception)
    {
        Item = item;
        Payload = payload;
        Exception = exception;
    }
}

public sealed class CommonQueueItemProcessedEventArgs : EventArgs
{
    public CommonQueueItem Item { get; }
    public Object Payload { get; }

    public CommonQueueItemProcessedEventArgs(CommonQueueItem item, Object payload)
    {
        Item = item;
        Payload = payload;
    }
}
