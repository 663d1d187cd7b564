using BuildingBlocks.Core.Event;

namespace BuildingBlocks.EFCore.Events.CommonEfCoreEvents.DomainEvents;

/// <summary>
/// Raised after a tenant database's pending migrations were applied.
/// </summary>
public class DatabaseMigrationCompletedDomainEvent : IDomainEvent
{
    public string AppName { get; set; } = string.Empty;
    public string DbContextType { get; set; } = string.Empty;
    public List<string> AppliedMigrations { get; set; } = [];
    public DateTime StartedAtUtc { get; set; }
    public DateTime CompletedAtUtc { get; set; }
}
