/*
 * Builds child DI scopes for a chosen tenant and user by writing the shared items into the new
 * scope's ICurrentTenantAndUserProvider; the async variant wraps the same scope for await using.
 */
using BuildingBlocks.LordezoTenants.Models;
using Microsoft.Extensions.DependencyInjection;

namespace BuildingBlocks.Web;

public static class TenantScopeExtensions
{
    /// <summary>
    /// A new scope whose ICurrentTenantAndUserProvider returns the tenant and the given user; the
    /// caller's own tenant is left as it is. The caller disposes the scope.
    /// </summary>
    public static IServiceScope CreateTenantScope(this IServiceScopeFactory factory, ApplicationTenantInfo tenant,
        string? correlationId = null, string? requestHostDomain = null, string? userName = null, string? userId = null)
    {
        var scope = factory.CreateScope();
        // The asynchronous set is awaited synchronously so the items are in place before the scope
        // is returned. Unsupplied arguments are still written as null items, replacing any
        // same-key values.
        scope.ServiceProvider.GetRequiredService<ICurrentTenantAndUserProvider>().TrySetSharedScopeItems(new Dictionary<string, object?>
        {
            [CurrentTenantAndUserProvider.TenantInfoKey] = tenant,
            ["TenantId"] = tenant.Id,
            ["TenantIdentifier"] = tenant.Identifier,
            ["CorrelationId"] = correlationId,
            ["RequestHostDomain"] = requestHostDomain,
            ["UserName"] = userName,
            ["UserId"] = userId,
        }).GetAwaiter().GetResult();
        return scope;
    }

    /// <summary>
    /// The scope factory comes from sp, and disposing the wrapper disposes the inner scope.
    /// </summary>
    public static AsyncServiceScope CreateTenantAsyncScope(this IServiceProvider sp, ApplicationTenantInfo tenant,
        string? correlationId = null, string? requestHostDomain = null, string? userName = null, string? userId = null)
        => new(sp.GetRequiredService<IServiceScopeFactory>().CreateTenantScope(tenant, correlationId, requestHostDomain, userName, userId));
}
