using BuildingBlocks.Core.Event;

namespace BuildingBlocks.EFCore.Events.CommonEfCoreEvents.DomainEvents;

/// <summary>
/// Raised before a tenant database's pending migrations are applied.
/// </summary>
public class DatabaseMigrationStartedDomainEvent : IDomainEvent
{
    public string AppName { get; set; } = string.Empty;
    public string DbContextType { get; set; } = string.Empty;
    public List<string> PendingMigrations { get; set; } = [];
    public DateTime StartedAtUtc { get; set; }
}
