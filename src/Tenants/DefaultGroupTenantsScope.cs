/*
 * Keeps one DI scope per tenant the code reaches into, keyed case-insensitively by tenant id, so
 * services such as a tenant's DbContext can be resolved for several tenants from one instance. Ids
 * become tenant info through ICurrentGroupTenants.GetTenantAsync, which rejects tenants outside
 * the current group, and scopes are built by CreateTenantAsyncScope. Adding and reading go through
 * a lock-free check first and a second check inside a single-slot semaphore, so concurrent callers
 * for the same tenant share one scope. Scopes are disposed through
 * DisposeAndClearActiveScopesAsync or when the instance itself is disposed.
 */
using BuildingBlocks.LordezoTenants.Models;
using BuildingBlocks.Web;
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;

namespace BuildingBlocks.Tenants {
    public class DefaultGroupTenantsScope : IGroupTenantsScope, IAsyncDisposable {
        protected readonly IServiceProvider _sp;
        protected readonly ICurrentGroupTenants _currentGroupTenants;

        // The scopes are cached on scoped service (per request)
        private readonly Lazy<ConcurrentDictionary<string, AsyncServiceScope>> TenantsScope;

        // As we're saving on scoped service, we won't need a full ConcurrentDictionary but we're using it to guarantee thread safety anyways
        protected readonly SemaphoreSlim semaphore;

        public DefaultGroupTenantsScope(IServiceProvider sp,
            ICurrentGroupTenants currentGroupTenants) {
            _sp = sp;
            _currentGroupTenants = currentGroupTenants;

            // Creating the dictionary lazily lets IsTenantActiveInScope and both disposal methods
            // skip it when no tenant was ever added.
            TenantsScope = new Lazy<ConcurrentDictionary<string, AsyncServiceScope>>(() => new ConcurrentDictionary<string, AsyncServiceScope>(StringComparer.OrdinalIgnoreCase));
            // An initial and maximum count of one makes the semaphore a mutual-exclusion lock that
            // can be held across awaits.
            semaphore = new SemaphoreSlim(1, 1);
        }

        /// <summary>
        /// Every uncached id is resolved before the lock is taken, so if one tenant is unknown or
        /// out of group the call throws and none of its scopes are added.
        /// </summary>
        public async Task AddTenantsToCurrentScope(string[] tenantIds, CancellationToken cancellationToken) {

            List<ApplicationTenantInfo> tenants = new();
            foreach (var tenantId in tenantIds) {
                if (!TenantsScope.Value.TryGetValue(tenantId, out _)) {
                    var tenant = await _currentGroupTenants.GetTenantAsync(tenantId, cancellationToken);

                    if (tenant == null) {
                        throw new InvalidOperationException("tenant id not found with id " + tenantId);
                    }
                    tenants.Add(tenant);
                }
            }

            // When every id is already cached the semaphore is never taken.
            if (tenants.Count == 0) {
                return;
            }

            await semaphore.WaitAsync(cancellationToken);
            try {

                foreach (var tenant in tenants) {
                    // Checked again under the lock because another caller may have added the
                    // tenant since the first pass; this also drops duplicates in tenantIds, since
                    // the second occurrence finds the first one's scope.
                    if (!TenantsScope.Value.TryGetValue(tenant.Id, out _)) {
                        // CreateTenantAsync on this service makes sure the ServiceProvider and DbContext are created for this tenant.
                        AsyncServiceScope scope = _sp.CreateTenantAsyncScope(tenant);

                        TenantsScope.Value.TryAdd(tenant.Id, scope);
                    }
                }
            } finally {
                // Make sure that the semaphore is always released.
                semaphore.Release();
            }
        }

        protected async Task<AsyncServiceScope> GetOrCreateTenantScope(string tenantId, CancellationToken cancellationToken) {

            // Fast path without the lock for tenants already cached.
            if (TenantsScope.Value.TryGetValue(tenantId, out var scope)) {
                return scope;
            }

            await semaphore.WaitAsync(cancellationToken);
            try {

                // Repeated under the lock so two callers racing for the same tenant create only
                // one scope.
                if (!TenantsScope.Value.TryGetValue(tenantId, out scope)) {
                    var tenant = await _currentGroupTenants.GetTenantAsync(tenantId, cancellationToken);

                    if (tenant == null) {
                        throw new InvalidOperationException("tenant id not found with id " + tenantId);
                    }

                    // Scopes are keyed by the resolved tenant.Id, which may differ from the
                    // requested id, so that key is checked before creating a new scope.
                    if (!TenantsScope.Value.TryGetValue(tenant.Id, out scope)) {
                        // CreateTenantAsync on this service makes sure the ServiceProvider and DbContext are created for this tenant.
                        scope = _sp.CreateTenantAsyncScope(tenant);

                        TenantsScope.Value.TryAdd(tenant.Id, scope);
                    }
                }

                return scope;
            } finally {
                // Make sure that the semaphore is always released.
                semaphore.Release();
            }
        }

        public virtual async Task<IServiceProvider> GetTenantServiceProviderAsync(string tenantId, CancellationToken cancellationToken) {

            // Every service lookup below goes through this, so any of them may resolve the tenant
            // and create its scope.
            AsyncServiceScope scope = await GetOrCreateTenantScope(tenantId, cancellationToken);

            return scope.ServiceProvider;
        }

        public virtual bool IsTenantActiveInScope(string tenantId) {
            // IsValueCreated is tested first so a query never forces the dictionary into
            // existence.
            return TenantsScope.IsValueCreated && TenantsScope.Value.ContainsKey(tenantId);
        }

        public virtual async Task<IReadOnlyDictionary<string, AsyncServiceScope>> GetActiveScopesAsync(CancellationToken cancellationToken) {
            await semaphore.WaitAsync(cancellationToken);
            try {
                if (TenantsScope.IsValueCreated) {

                    // The copy is taken under the lock, so later additions or clearing do not
                    // change it; it is built with the default string comparer, so its lookups are
                    // case-sensitive.
                    return TenantsScope.Value.ToDictionary().AsReadOnly();
                }
                return new Dictionary<string, AsyncServiceScope>();
            } finally {
                // Make sure that the semaphore is always released.
                semaphore.Release();
            }
        }

        /// <summary>
        /// Waits with CancellationToken.None so cancellation cannot skip disposal; after clearing,
        /// later lookups build fresh scopes for the same tenants.
        /// </summary>
        public virtual async ValueTask DisposeAndClearActiveScopesAsync() {
            // Dispose the DI (tenant) ServiceProviders to make sure individual DbContext instances are disposed/cleaned up.
            await semaphore.WaitAsync(CancellationToken.None);
            try {
                if (TenantsScope.IsValueCreated) {
                    // Dispose the ServiceProviders.
                    foreach (var serviceProvider in TenantsScope.Value.Values) {
                        await serviceProvider.DisposeAsync();
                    }
                    // Clear the ServiceProviders
                    TenantsScope.Value.Clear();
                }
            } finally {
                // Make sure that the semaphore is always released.
                semaphore.Release();
            }
        }

        public async Task<TService> GetServiceAsync<TService>(string tenantId, CancellationToken cancellationToken) where TService : notnull {
            var serviceProvider = await GetTenantServiceProviderAsync(tenantId, cancellationToken);
            // Returns null when TService is not registered in the tenant scope, whereas
            // GetRequiredServiceAsync throws in that case.
            return serviceProvider.GetService<TService>();
        }

        public async Task<IEnumerable<TService>> GetServicesAsync<TService>(string tenantId, CancellationToken cancellationToken) where TService : notnull {
            var serviceProvider = await GetTenantServiceProviderAsync(tenantId, cancellationToken);
            // Yields an empty sequence when nothing is registered for TService.
            return serviceProvider.GetServices<TService>();
        }

        public async Task<TService> GetRequiredServiceAsync<TService>(string tenantId, CancellationToken cancellationToken) where TService : notnull {
            var serviceProvider = await GetTenantServiceProviderAsync(tenantId, cancellationToken);
            return serviceProvider.GetRequiredService<TService>();
        }

        /// <summary>
        /// Disposes and clears the scopes like DisposeAndClearActiveScopesAsync, but without taking
        /// the semaphore.
        /// </summary>
        public async ValueTask DisposeAsync() {
            if (TenantsScope.IsValueCreated) {
                // Dispose the ServiceProviders.
                foreach (var serviceProvider in TenantsScope.Value.Values) {
                    await serviceProvider.DisposeAsync();
                }
                // Clear the ServiceProviders
                TenantsScope.Value.Clear();
            }
        }
    }
}
