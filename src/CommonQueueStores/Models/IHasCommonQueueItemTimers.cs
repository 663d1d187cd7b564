/*
 * Lets a type expose timer trackers for queue items and a dictionary of per-attempt properties.
 */
using System.Collections.Generic;

namespace BuildingBlocks.CommonQueueStores.Models;

public interface IHasCommonQueueItemTimers
{
    List<CommonQueueItemTimerTracker> CommonQueueItemTimerTrackers();
}

public interface IHasCommonQueueItemAttemptProperties
{
    Dictionary<string, object> GetAttemptProperties();
}
