/*
 * Writes into the shared keyed store: Set overwrites, Override computes from the current value,
 * GetOrSet keeps an existing entry.
 */
using System.Collections.Concurrent;

namespace BuildingBlocks.Core;

public partial class ContextService
{
    public object? Set(string id, object? value)
    {
        _store[id] = value;
        return value;
    }

    public object? Override(string id, Func<object?, object?> closure)
    {
        // A missing id passes null to the closure, which may run more than once under contention.
        return _store.AddOrUpdate(id, _ => closure(null), (_, existingValue) => closure(existingValue));
    }

    public object? GetOrSet(string id, object? value)
    {
        return _store.GetOrAdd(id, value);
    }
}
