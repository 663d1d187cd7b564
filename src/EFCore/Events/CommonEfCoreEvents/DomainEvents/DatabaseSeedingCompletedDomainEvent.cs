using BuildingBlocks.Core.Event;

namespace BuildingBlocks.EFCore.Events.CommonEfCoreEvents.DomainEvents;

/// <summary>
/// Raised after a tenant database's seeders ran.
/// </summary>
public class DatabaseSeedingCompletedDomainEvent : IDomainEvent
{
    public string AppName { get; set; } = string.Empty;
    public string DbContextType { get; set; } = string.Empty;
    public DateTime CompletedAtUtc { get; set; }
}
