using System.Collections.Generic;
using BuildingBlocks.Core.Event;

namespace BuildingBlocks.Abstractions.Events;

/// <summary>
/// Context for accessing domain events.
/// </summary>
public interface IDomainEventContext
{
    /// <summary>
    /// Retrieves and removes all uncommitted domain events.
    /// </summary>
    IReadOnlyList<IDomainEvent> DequeueUncommittedDomainEvents();

    /// <summary>
    /// Retrieves all uncommitted events.
    /// </summary>
    IReadOnlyList<IDomainEvent> GetAllUncommittedEvents();
    
    /// <summary>
    /// Returns nothing, unlike the dequeue method. Read events first with GetAllUncommittedEvents,
    /// which leaves them in place.
    /// </summary>
    void MarkUncommittedDomainEventAsCommitted();
}
