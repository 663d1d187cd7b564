using BuildingBlocks.Core.Event;

namespace BuildingBlocks.EFCore.Events.CommonEfCoreEvents.DomainEvents;

/// <summary>
/// Raised before a tenant database's seeders run.
/// </summary>
public class DatabaseSeedingStartedDomainEvent : IDomainEvent
{
    public string AppName { get; set; } = string.Empty;
    public string DbContextType { get; set; } = string.Empty;
    public List<string> Seeders { get; set; } = [];
    public DateTime StartedAtUtc { get; set; }
}
