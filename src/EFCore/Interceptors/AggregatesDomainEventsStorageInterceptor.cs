/*
 * Hands off the domain events a context has collected on both the sync and async save paths. The
 * interception result is returned unchanged, so the save itself goes ahead as EF Core decided.
 */
using BuildingBlocks.Abstractions.Events;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace BuildingBlocks.EFCore.Interceptors;

/// <summary>
/// On SaveChanges, moves the context's uncommitted domain events into the request storage.
/// </summary>
public class AggregatesDomainEventsStorageInterceptor : SaveChangesInterceptor
{
    private readonly IAggregatesDomainEventsRequestStorage _storage;

    public AggregatesDomainEventsStorageInterceptor(IServiceProvider sp, IAggregatesDomainEventsRequestStorage storage)
    {
        _storage = storage;
    }

    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    {
        // SavingChanges runs before EF Core writes to the database, so the events are handed off
        // before the outcome of the write is known.
        StoreDomainEvents(eventData.Context);
        return result;
    }

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(DbContextEventData eventData, InterceptionResult<int> result,
        CancellationToken cancellationToken = default)
    {
        StoreDomainEvents(eventData.Context);
        return ValueTask.FromResult(result);
    }

    private void StoreDomainEvents(DbContext? context)
    {
        // A null context, or one that does not implement IDomainEventContext, adds nothing to the
        // storage.
        if (context is IDomainEventContext domainEventContext)
            _storage.AddDomainEvents(domainEventContext.DequeueUncommittedDomainEvents());
    }
}
