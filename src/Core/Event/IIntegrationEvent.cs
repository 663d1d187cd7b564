/*
 * Marker for integration events, which IEventMapperV2 produces from domain events.
 */
namespace BuildingBlocks.Core.Event;

public interface IIntegrationEvent;
