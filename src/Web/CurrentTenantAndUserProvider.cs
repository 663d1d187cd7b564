/*
 * Answers who the current tenant and user are. Values stored on the instance through
 * TrySetSharedScopeItems come first; otherwise the multi-tenant context and the HTTP request's
 * principal answer. GetSharedScopeItems packs these answers, the request's trace identifier and
 * its host into a fresh dictionary, so a child scope can be seeded by passing that dictionary to
 * its own TrySetSharedScopeItems.
 */
using System.Security.Claims;
using BuildingBlocks.LordezoTenants.Models;
using Finbuckle.MultiTenant.Abstractions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace BuildingBlocks.Web;

/// <summary>
/// Scoped. In a tenant scope (CreateTenantScope) the tenant and user are the scope's items;
/// otherwise the tenant is the one the multi-tenant middleware resolved for the request and the
/// user is the request's principal.
/// </summary>
public class CurrentTenantAndUserProvider(IServiceProvider sp) : ICurrentTenantAndUserProvider
{
    /// <summary>
    /// Item key of the scope's tenant; it is not carried to child scopes.
    /// </summary>
    internal const string TenantInfoKey = nameof(ApplicationTenantInfo);

    /// <summary>
    /// Items are only added or overwritten here, never cleared, and they take priority over the
    /// request.
    /// </summary>
    private readonly Dictionary<string, object?> _items = new();

    /// <summary>
    /// This is null outside a request, so every user lookup below can yield null.
    /// </summary>
    private HttpContext? HttpContext => sp.GetService<IHttpContextAccessor>()?.HttpContext;

    private string? Item(string key) => _items.TryGetValue(key, out var value) ? value?.ToString() : null;

    /// <summary>
    /// A stored tenant entry wins even when its value is null or not an ApplicationTenantInfo; it
    /// then yields null rather than the request's tenant.
    /// </summary>
    public ApplicationTenantInfo? GetCurrentApplicationTenantInfo()
        => _items.TryGetValue(TenantInfoKey, out var tenant)
            ? tenant as ApplicationTenantInfo
            : sp.GetService<IMultiTenantContextAccessor<ApplicationTenantInfo>>()?.MultiTenantContext.TenantInfo;

    /// <summary>
    /// Falls back to a plain TenantId item, as in a child scope seeded without the tenant object;
    /// empty when neither exists.
    /// </summary>
    public string GetCurrentTenantId() => GetCurrentApplicationTenantInfo()?.Id ?? Item("TenantId") ?? string.Empty;

    public string GetCurrentTenantIdentifier()
        => GetCurrentApplicationTenantInfo()?.Identifier ?? Item("TenantIdentifier") ?? string.Empty;

    /// <summary>
    /// Without a group, the tenant id serves as the group id.
    /// </summary>
    public string GetCurrentTenantGroupId() => GetCurrentApplicationTenantInfo()?.GroupId ?? GetCurrentTenantId();

    /// <summary>
    /// A stored UserId key, even one with a null value, hides the principal; otherwise the "sub"
    /// claim is tried before NameIdentifier.
    /// </summary>
    public string? GetCurrentUserId()
        => _items.ContainsKey("UserId") ? Item("UserId")
            : HttpContext?.User.FindFirst("sub")?.Value ?? HttpContext?.User.FindFirst(ClaimTypes.NameIdentifier)?.Value;

    public string? GetCurrentUserName() => _items.ContainsKey("UserName") ? Item("UserName") : HttpContext?.User.Identity?.Name;

    /// <summary>
    /// Reads only the request principal, never stored items, so a scope with no request gets
    /// "ghost".
    /// </summary>
    public string GetCurrentUserEmailOrGhost()
        => HttpContext?.User.FindFirst(ClaimTypes.Email)?.Value ?? HttpContext?.User.FindFirst("email")?.Value ?? "ghost";

    public IDictionary<string, object?> GetSharedScopeItems()
    {
        // TryAdd below fills only keys that are not already stored, so values set on this scope
        // win.
        var items = _items.Where(i => i.Key != TenantInfoKey).ToDictionary();
        items.TryAdd("TenantId", GetCurrentTenantId());
        items.TryAdd("TenantIdentifier", GetCurrentTenantIdentifier());
        items.TryAdd("CorrelationId", HttpContext?.TraceIdentifier);
        items.TryAdd("RequestHostDomain", HttpContext?.Request.Host.Host);
        // With no user name the key is left out, even when it was stored as null, so a child scope
        // falls back to its own principal.
        if (GetCurrentUserName() is { } userName) items.TryAdd("UserName", userName);
        else items.Remove("UserName");
        // Unlike UserName, UserId is kept when null, so a child scope's GetCurrentUserId returns
        // null rather than reading its principal.
        items.TryAdd("UserId", GetCurrentUserId());
        return items;
    }

    /// <summary>
    /// Always reports true; later calls overwrite earlier values key by key.
    /// </summary>
    public Task<bool> TrySetSharedScopeItems(IDictionary<string, object?> items)
    {
        foreach (var item in items)
            _items[item.Key] = item.Value;
        return Task.FromResult(true);
    }
}
