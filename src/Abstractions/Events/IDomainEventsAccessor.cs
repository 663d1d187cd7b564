using System.Collections.Generic;
using BuildingBlocks.Core.Event;

namespace BuildingBlocks.Abstractions.Events;

/// <summary>
/// Provides access to uncommitted domain events for the current context or aggregate.
/// </summary>
public interface IDomainEventsAccessor
{
    /// <summary>
    /// Retrieves and removes all uncommitted domain events.
    /// </summary>
    IReadOnlyList<IDomainEvent> DequeueUncommittedDomainEvents();
}
