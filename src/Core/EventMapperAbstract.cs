/*
 * Supplies a base mapper whose three virtual mapping methods each return an already completed task
 * holding an empty list, so a subclass overrides only the mappings it needs.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using BuildingBlocks.Core.Event;

namespace BuildingBlocks.Core;

public abstract class EventMapperAbstract : IEventMapperV2
{
    public virtual Task<List<IIntegrationEvent>> MapToIntegrationEventsAsync(IDomainEvent @event)
    {
        // A new list is built on every call, so a caller that adds to the result changes no other
        // caller's list.
        return Task.FromResult(new List<IIntegrationEvent>());
    }

    public virtual Task<List<IInternalCommand>> MapToInternalCommandsAsync(IDomainEvent @event)
    {
        return Task.FromResult(new List<IInternalCommand>());
    }

    public virtual Task<List<IInternalCommand>> MapToInternalCommandsAsync(IIntegrationEvent @event)
    {
        return Task.FromResult(new List<IInternalCommand>());
    }
}
