/*
 * Marker for internal commands, which IEventMapperV2 derives from domain or integration events.
 */
namespace BuildingBlocks.Core.Event;

public interface IInternalCommand;
