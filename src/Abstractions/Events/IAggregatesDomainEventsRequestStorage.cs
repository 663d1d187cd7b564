using BuildingBlocks.Core.Event;

namespace BuildingBlocks.Abstractions.Events;

/// <summary>
/// Request-scoped store of the domain events taken from the DbContext when it saves.
/// </summary>
public interface IAggregatesDomainEventsRequestStorage
{
    void AddDomainEvents(IEnumerable<IDomainEvent> domainEvents);
}
