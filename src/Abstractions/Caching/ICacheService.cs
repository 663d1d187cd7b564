using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BuildingBlocks.Abstractions.Caching;

/// <summary>
/// Hybrid cache with a local and a distributed level, each with its own optional expiry. This lets
/// a local copy live shorter than the shared one. Results are nullable even from GetOrCreateAsync,
/// so callers must handle null. The factory receives its own cancellation token. Entries can be
/// removed by single key, by a set of keys, by tags or by key prefix. Both ExistsAsync overloads
/// check every level.
/// </summary>
public interface ICacheService
{
    /// <summary>
    /// Gets a cached entry by key.
    /// </summary>
    Task<T?> GetAsync<T>(string key, IEnumerable<string>? tags = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the value from cache or creates it using the provided factory and stores it.
    /// </summary>
    Task<T?> GetOrCreateAsync<T>(
        string key,
        Func<CancellationToken, ValueTask<T>> factory,
        IEnumerable<string>? tags = null,
        TimeSpan? localExpiration = null,
        TimeSpan? distributedExpiration = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Sets/overwrites a cache entry.
    /// </summary>
    Task SetAsync<T>(
        string key,
        T value,
        IEnumerable<string>? tags = null,
        TimeSpan? localExpiration = null,
        TimeSpan? distributedExpiration = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Checks if a key exists in any level.
    /// </summary>
    Task<bool> ExistsAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// Checks if a typed cache entry exists in any level.
    /// </summary>
    Task<bool> ExistsAsync<T>(string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes a single key from cache (hybrid).
    /// </summary>
    Task RemoveAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes all cached items associated with the given tags (hybrid).
    /// </summary>
    Task RemoveByTagsAsync(IEnumerable<string> tags, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes a set of cache keys (helper for batch updates).
    /// </summary>
    Task RemoveAsync(IEnumerable<string> keys, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes all cache entries with keys that start with the specified prefix (hybrid).
    /// Useful for clearing cache namespaces like "rolecapabilitylookup:" or "invoice:item:".
    /// </summary>
    Task RemoveByPrefixAsync(string prefix, CancellationToken cancellationToken = default);
}
