using BuildingBlocks.Core.Event;

namespace BuildingBlocks.EFCore.Events.CommonEfCoreEvents.DomainEvents;

/// <summary>
/// Raised when the last migration attempt of a tenant database failed.
/// </summary>
public class DatabaseMigrationFailedDomainEvent : IDomainEvent
{
    public string AppName { get; set; } = string.Empty;
    public string DbContextType { get; set; } = string.Empty;
    public List<string> AttemptedMigrations { get; set; } = [];
    public string ErrorMessage { get; set; } = string.Empty;
    public string? StackTrace { get; set; }
    public DateTime FailedAtUtc { get; set; }
}
