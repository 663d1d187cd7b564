using MediatR;

namespace BuildingBlocks.EFCore.Events.CommonEfCoreEvents.DomainEvents;

/// <summary>
/// Asks for every tenant database of the given DbContext type to be migrated and seeded.
/// </summary>
public record RequestForMigrateAndSeedDatabaseCreatedDomainEvent(Type DbContextType) : INotification;
