using BuildingBlocks.EFCore.Events.CommonEfCoreEvents.DomainEvents;
using MediatR;

namespace BuildingBlocks.EFCore.Features;

/// <summary>
/// Migrates and seeds every tenant database of the requested DbContext type.
/// </summary>
public class RequestFroMigrateAndSeedDatabaseCreatedNotificationHandler(IServiceProvider serviceProvider)
    : INotificationHandler<RequestForMigrateAndSeedDatabaseCreatedDomainEvent>
{
    public Task Handle(RequestForMigrateAndSeedDatabaseCreatedDomainEvent notification, CancellationToken cancellationToken)
        => Extensions.___CustomMigrationsWithSeederForAllTenantAsync(serviceProvider, notification.DbContextType, cancellationToken);
}
