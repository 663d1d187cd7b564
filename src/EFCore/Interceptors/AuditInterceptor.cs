/*
 * Stamps audit fields on tracked entities just before EF Core writes them, on both the sync and
 * async save paths, and returns the interception result untouched. One UTC timestamp and one user
 * id are read per save, so every entity stamped in the same save shares them.
 */
using BuildingBlocks.Core.Model;
using BuildingBlocks.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace BuildingBlocks.EFCore.Interceptors;

/// <summary>
/// On SaveChanges, stamps IAudit entities: created time and user on insert, last-modified time and
/// user on insert and update.
/// </summary>
public class AuditInterceptor : SaveChangesInterceptor
{
    private readonly ICurrentTenantAndUserProvider _currentTenantAndUser;

    public AuditInterceptor(IServiceProvider sp, ICurrentTenantAndUserProvider currentTenantAndUser)
    {
        _currentTenantAndUser = currentTenantAndUser;
    }

    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    {
        StampAudits(eventData.Context);
        return result;
    }

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(DbContextEventData eventData, InterceptionResult<int> result,
        CancellationToken cancellationToken = default)
    {
        StampAudits(eventData.Context);
        return ValueTask.FromResult(result);
    }

    private void StampAudits(DbContext? context)
    {
        if (context is null)
            return;

        var now = DateTime.UtcNow;
        // With no current user, the user fields are stamped with an empty string rather than null.
        var userId = _currentTenantAndUser.GetCurrentUserId() ?? string.Empty;
        // Only entries whose entity implements IAudit are visited; Deleted and Unchanged entries
        // pass through without changes.
        foreach (var entry in context.ChangeTracker.Entries<IAudit>())
        {
            if (entry.State == EntityState.Added)
            {
                entry.Entity.CreatedAt = now;
                entry.Entity.CreatedBy = userId;
            }

            // Added also matches here, so a new entity gets both stamps, while a modified one gets
            // only last-modified and keeps its creation stamp.
            if (entry.State is EntityState.Added or EntityState.Modified)
            {
                entry.Entity.LastModified = now;
                entry.Entity.LastModifiedBy = userId;
            }
        }
    }
}
