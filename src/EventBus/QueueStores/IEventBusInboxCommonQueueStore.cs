using BuildingBlocks.CommonQueueStores;

namespace BuildingBlocks.EventBus.QueueStores;

/// <summary>
/// The queue store of the event-bus inbox, kept apart from the common queue's collection.
/// </summary>
public interface IEventBusInboxCommonQueueStore : ICommonQueueStore;
