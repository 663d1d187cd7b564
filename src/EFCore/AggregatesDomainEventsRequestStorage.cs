/*
 * Keeps domain events in a thread-safe FIFO queue. AddDomainEvents appends them in order, and each
 * drain moves everything present into a list, so every event is returned by exactly one call.
 */
using System.Collections.Concurrent;
using BuildingBlocks.Abstractions.Events;
using BuildingBlocks.Core.Event;

namespace BuildingBlocks.EFCore;

/// <summary>
/// Holds the request's domain events from SaveChanges until the transaction behavior dequeues them.
/// </summary>
public class AggregatesDomainEventsRequestStorage : IAggregatesDomainEventsRequestStorage, IDomainEventsAccessor
{
    private readonly ConcurrentQueue<IDomainEvent> _domainEvents = new();

    public void AddDomainEvents(IEnumerable<IDomainEvent> domainEvents)
    {
        foreach (var domainEvent in domainEvents)
            _domainEvents.Enqueue(domainEvent);
    }

    /// <summary>
    /// Events added during a drain may be included or left for the next call; an empty queue gives
    /// an empty list.
    /// </summary>
    public IReadOnlyList<IDomainEvent> DequeueUncommittedDomainEvents()
    {
        var result = new List<IDomainEvent>();
        while (_domainEvents.TryDequeue(out var domainEvent))
            result.Add(domainEvent);
        return result;
    }
}
