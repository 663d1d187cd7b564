/*
 * Keeps named values in a ConcurrentDictionary that is also exposed directly through Store. Reads
 * by id fall back to a caller default, and GetContainer returns a point-in-time Dictionary
 * snapshot. Copy makes this store mirror another ContextService's entries, either all of them or a
 * chosen subset.
 */
using System.Collections.Concurrent;

namespace BuildingBlocks.Core;

public partial class ContextService : IContextService, ISingletonContextService, IScopedContextService
{
    /// <summary>
    /// Keys are ids and values may be null, so Has tells a stored null apart from an absent id,
    /// while Get returns defaultValue only for an absent id.
    /// </summary>
    private readonly ConcurrentDictionary<string, object?> _store = new();

    public ConcurrentDictionary<string, object?> Store => _store;

    public object? Get(string id, object? defaultValue = null)
    {
        return _store.TryGetValue(id, out object? v) ? v : defaultValue;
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
        // Copy reads the source's private _store, so it only works when the source is a
        // ContextService.
        if (from is not ContextService source)
            throw new ArgumentException("Only another ContextService can be copied from.");

        ConcurrentDictionary<string, object?> fromStore = source._store;
        ConcurrentDictionary<string, object?> tempCopy = new ConcurrentDictionary<string, object?>();

        // An empty key list counts the same as null and copies every entry; requested keys absent
        // from the source are skipped.
        if (keys != null && keys.Any())
        {
            foreach (string? key in keys)
                if (fromStore.TryGetValue(key, out object? val))
                    tempCopy[key] = val;
        }
        else
        {
            foreach (var kvp in fromStore)
                tempCopy[kvp.Key] = kvp.Value;
        }

        ConcurrentDictionary<string, object?> thisStore = _store;

        foreach (var kvp in tempCopy)
            thisStore[kvp.Key] = kvp.Value;

        // Runs after the overwrite, so keys not copied are dropped; e.g. this {a,b}, source {a,c},
        // keys [a] leaves only a, holding the source's value.
        foreach (string? oldKey in thisStore.Keys.Except(tempCopy.Keys).ToList())
            thisStore.TryRemove(oldKey, out _);
    }

    public Dictionary<string, object?> GetContainer()
    {
        return new Dictionary<string, object?>(_store);
    }
}
