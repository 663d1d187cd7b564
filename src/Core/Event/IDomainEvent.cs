/*
 * Marker for domain events, which the DbContext and the request storage pass along.
 */
namespace BuildingBlocks.Core.Event;

public interface IDomainEvent;
