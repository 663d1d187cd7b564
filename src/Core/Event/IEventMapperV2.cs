/*
 * Asynchronously maps a domain event to integration events or internal commands, and an
 * integration event to internal commands.
 */
namespace BuildingBlocks.Core.Event;

public interface IEventMapperV2
{
    Task<List<IIntegrationEvent>> MapToIntegrationEventsAsync(IDomainEvent @event);
    Task<List<IInternalCommand>> MapToInternalCommandsAsync(IDomainEvent @event);
    Task<List<IInternalCommand>> MapToInternalCommandsAsync(IIntegrationEvent @event);
}
