using System.Collections.Concurrent;
using BuildingBlocks.Core.Abstraction;

namespace BuildingBlocks.Core;

public class ContextService : IContextService, ISingletonContextService, IScopedContextService
{
    private readonly ConcurrentDictionary<string, object?> _store = new();

    public ConcurrentDictionary<string, object?> Store => _store;

    public object? Set(string id, object? value)
    {
        _store[id] = value;
        return value;
    }

    public object? Get(string id, object? defaultValue = null)
    {
        return _store.TryGetValue(id, out var value) ? value : defaultValue;
    }

    public bool Has(string id)
    {
        return _store.ContainsKey(id);
    }

    public void Destroy(string id)
    {
        _store.TryRemove(id, out _);
    }

    public void Copy(IContextService from, IEnumerable<string>? keys = null)
    {
        if (from is not ContextService fromContextService)
        {
            throw new ArgumentException("Only another ContextService can be copied from.");
        }

        var sourceStore = fromContextService._store;
        // Entries are gathered into a separate dictionary first, so copying a store into itself
        // leaves it intact.
        var newStore = new ConcurrentDictionary<string, object?>();

        // An empty key list copies everything, the same as null; keys missing from the source are
        // skipped.
        if (keys != null && keys.Any())
        {
            foreach (var k in keys)
            {
                if (sourceStore.TryGetValue(k, out var value))
                {
                    newStore[k] = value;
                }
            }
        }
        else
        {
            foreach (var pair in sourceStore)
            {
                newStore[pair.Key] = pair.Value;
            }
        }

        var targetStore = _store;
        foreach (var pair in newStore)
        {
            targetStore[pair.Key] = pair.Value;
        }

        // Removing keys absent from the source makes Copy a replace: afterwards the store holds
        // exactly the copied entries. The removals happen after the writes, so a concurrent reader
        // may briefly see both old and new keys.
        foreach (var k in targetStore.Keys.Except(newStore.Keys).ToList())
        {
            targetStore.TryRemove(k, out _);
        }
    }

    public object? Override(string id, Func<object?, object?> closure)
    {
        // The closure gets null when the id is absent, so it cannot tell a missing entry from a
        // stored null. Under contention the closure may run more than once.
        return _store.AddOrUpdate(id, _ => closure(null), (_, existingValue) => closure(existingValue));
    }

    public object? GetOrSet(string id, object? value)
    {
        return _store.GetOrAdd(id, value);
    }

    public Dictionary<string, object?> GetContainer()
    {
        return new Dictionary<string, object?>(_store);
    }
}
