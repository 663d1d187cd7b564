using BuildingBlocks.Core.Event;

namespace BuildingBlocks.Abstractions.Events;

/// <summary>
/// Sends the domain events raised while a request ran.
/// </summary>
public interface IEventDispatcher
{
    Task SendAsync(IReadOnlyList<IDomainEvent> events, Type requestType, CancellationToken cancellationToken);
}
