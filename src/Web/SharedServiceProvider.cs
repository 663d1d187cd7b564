/*
 * Builds a dependency-injection scope bound to a default shared tenant rather than the caller's
 * tenant, while keeping the caller's correlation id, host domain and user identity. The
 * constructor copies the current shared-scope items, overwrites their tenant keys, creates the
 * tenant scope, then pushes the items into that scope. Services are resolved from the scope, which
 * lives until disposal.
 */
using BuildingBlocks.LordezoTenants.Models;
using BuildingBlocks.Tenants;
using BuildingBlocks.UtilsExtensions;
using Microsoft.Extensions.DependencyInjection;

namespace BuildingBlocks.Web;

public sealed class SharedServiceProvider : ISharedServiceProvider, IServiceProvider, IDisposable
{
    private readonly IServiceScope _scope;

    public SharedServiceProvider(
        IServiceScopeFactory scopeFactory,
        ICurrentTenantAndUserProvider currentTenantAndUserProvider
    )
    {
        var items = currentTenantAndUserProvider.GetSharedScopeItems();
        // Tenant keys are overwritten so services in the new scope see the shared tenant, not the
        // caller's.
        items.AddOrReplace("TenantId", "shared");
        items.AddOrReplace("TenantIdentifier", "shared");

        _scope = scopeFactory.CreateTenantScope(
            ApplicationTenantInfo.CreateDefaultSharedInstance(),
            items?.Get("CorrelationId")?.ToString(),
            items?.Get("RequestHostDomain")?.ToString(),
            currentTenantAndUserProvider.GetCurrentUserName() ?? "Unknown",
            currentTenantAndUserProvider.GetCurrentUserId()
        );

        // The constructor cannot await, so it blocks on the call that hands the items to the new
        // scope.
        _scope.ServiceProvider.GetRequiredService<ICurrentTenantAndUserProvider>().TrySetSharedScopeItems(items!).GetAwaiter().GetResult();
    }

    public object? GetService(Type serviceType) => _scope.ServiceProvider.GetService(serviceType);

    /// <summary>
    /// Disposing ends the scope along with the scoped services resolved from it.
    /// </summary>
    public void Dispose() => _scope.Dispose();
}
