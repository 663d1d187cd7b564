// Stand-in for Finbuckle.MultiTenant (not served here), written from this project's callers.
using System.Collections.Concurrent;
using Finbuckle.MultiTenant.Abstractions;
using Microsoft.Extensions.Options;

namespace Finbuckle.MultiTenant.Internal;

/// <summary>
/// The options monitor's cache, keyed by the current tenant as well as the name: each tenant keeps
/// its own instance; requests without a tenant share one.
/// </summary>
internal sealed class MultiTenantOptionsCache<TOptions, TTenantInfo>(IMultiTenantContextAccessor<TTenantInfo> accessor)
    : IOptionsMonitorCache<TOptions>
    where TOptions : class
    where TTenantInfo : class, ITenantInfo, new()
{
    private readonly ConcurrentDictionary<(string? Tenant, string Name), Lazy<TOptions>> _cache = new();

    private (string? Tenant, string Name) Key(string? name)
    {
        var tenant = accessor.MultiTenantContext.TenantInfo;
        return (tenant == null ? null : tenant.Id ?? tenant.Identifier, name ?? Options.DefaultName);
    }

    public TOptions GetOrAdd(string? name, Func<TOptions> createOptions)
        => _cache.GetOrAdd(Key(name), _ => new Lazy<TOptions>(createOptions)).Value;

    public bool TryAdd(string? name, TOptions options)
        => _cache.TryAdd(Key(name), new Lazy<TOptions>(options));

    /// <summary>
    /// Removes the name for every tenant, as a configuration change concerns them all.
    /// </summary>
    public bool TryRemove(string? name)
    {
        name ??= Options.DefaultName;
        var removed = false;
        foreach (var key in _cache.Keys)
        {
            if (key.Name == name)
                removed |= _cache.TryRemove(key, out _);
        }
        return removed;
    }

    public void Clear() => _cache.Clear();
}
