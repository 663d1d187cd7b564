/*
 * Registers the shared provider and adds helpers that resolve services through it. Each call to
 * GetSharedServiceProvider returns a fresh instance, either from the transient registration or
 * built directly, so every call opens its own shared-tenant scope.
 */
using Microsoft.Extensions.DependencyInjection;

namespace BuildingBlocks.Web;

public static class SharedServiceProviderExtensinos
{
    public static void AddCustomSharedServiceProvider(this IServiceCollection services)
    {
        // Transient registration means each resolution creates a separate scope.
        services.AddTransient<ISharedServiceProvider, SharedServiceProvider>();
    }

    public static ISharedServiceProvider GetSharedServiceProvider(this IServiceProvider sp)
    {
        var scopedServiceProvider = sp.GetService<ISharedServiceProvider>();

        // The fallback covers a container without the registration; the container does not track
        // this instance, so disposing it is left to the caller.
        if (scopedServiceProvider is null)
        {
            scopedServiceProvider = new SharedServiceProvider(
                sp.GetRequiredService<IServiceScopeFactory>(),
                sp.GetRequiredService<ICurrentTenantAndUserProvider>()
            );
        }

        return scopedServiceProvider;
    }

    /// <summary>
    /// Each call opens a new shared scope, so scoped services from separate calls are different
    /// instances.
    /// </summary>
    public static TService? GetSharedService<TService>(this IServiceProvider sp)
    {
        var scopedProvider = sp.GetSharedServiceProvider();

        return scopedProvider.GetService<TService>();
    }

    /// <summary>
    /// Works like GetSharedService but throws when the service is not registered.
    /// </summary>
    public static TService GetSharedRequiredService<TService>(this IServiceProvider sp)
        where TService : notnull
    {
        var scopedProvider = sp.GetSharedServiceProvider();

        return scopedProvider.GetRequiredService<TService>();
    }
}
