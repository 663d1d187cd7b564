/*
 * Keeps an in-memory, case-insensitive index of tenant records for a multi-tenant store and fills
 * it lazily on the first lookup. Lookups call EnsureInitialized, which holds a one-slot semaphore
 * while LoadWithRetry fetches every tenant. The tenants come from an overridable delegate or from
 * a gRPC tenants-store client, and Map converts each response item. Each tenant is indexed under
 * both its Id and its Identifier. Add, update and remove only touch this cache and always return
 * true. A failed load leaves the service uninitialized, so a later lookup tries again.
 */
using System.Collections.Concurrent;
using App.Grpc.Protobuf.LordezoTenantsStore.v0101.DTO;
using BuildingBlocks.LordezoTenants.Models;
using BuildingBlocks.Web;
using Finbuckle.MultiTenant.Abstractions;
using Google.Protobuf.Collections;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BuildingBlocks.LordezoTenants;

public class LordezoTenantsService : ILordezoTenantsService, IMultiTenantStore<ApplicationTenantInfo>
{
    protected readonly IServiceScopeFactory _scopeFactory;
    protected readonly ILogger<LordezoTenantsService> _logger;
    protected virtual int RetryCount { get; set; } = 20;
    private volatile bool _initialized;
    /// <summary>
    /// Backing field for _appOptions, which binds the configuration section named AppOptions on
    /// first access; if that section gives no Name, "Undefined" stays.
    /// </summary>
    private AppOptions? __appOptions;
    protected AppOptions _appOptions {
        get {
            if (__appOptions == null) {
                using var scope = _scopeFactory.CreateScope();
                var configuration = scope.ServiceProvider.GetRequiredService<IConfiguration>();
                __appOptions = new AppOptions { Name = "Undefined" };
                configuration.GetSection(nameof(AppOptions)).Bind(__appOptions);
            }
            return __appOptions;
        }
    }

    protected readonly SemaphoreSlim _initLock = new(1, 1);
    /// <summary>
    /// Ids and Identifiers share this one key space, and the comparer makes lookups ignore case.
    /// </summary>
    protected readonly ConcurrentDictionary<string, ApplicationTenantInfo> _index =
        new(StringComparer.OrdinalIgnoreCase);

    public LordezoTenantsService(ILogger<LordezoTenantsService> logger, IServiceScopeFactory scopeFactory) {
        _logger = logger;
        _scopeFactory = scopeFactory;
    }

    /// <summary>
    /// Pulls an optional "Group" custom field, then passes it with the identifier and id to
    /// ReplaceTenantPropValue for each connection and OIDC string. Audit fields get the current UTC
    /// time and "0". The custom and secret maps are copied into new dictionaries, and a null map
    /// becomes empty.
    /// </summary>
    protected virtual ApplicationTenantInfo Map(App.Grpc.Protobuf.LordezoTenantsStore.v0101.DTO.LordezoTenantInfoResDto f) {
        string? group = null;
        if (f.CustomFields != null && f.CustomFields.Count > 0)
            f.CustomFields.TryGetValue("Group", out group);
        return
            new ApplicationTenantInfo() {
                Id = f.Id,
                ChallengeScheme = f.ChallengeScheme!.ReplaceTenantPropValue(_appOptions, f.Identifier, f.Id, group)!,
                ConnectionString = f.DbConnection!.ReplaceTenantPropValue(_appOptions, f.Identifier, f.Id, group),
                Identifier = f.Identifier!,
                Name = f.Name!,
                OpenIdConnectAuthority = f.OidcAuthority!.ReplaceTenantPropValue(_appOptions, f.Identifier, f.Id, group),
                OpenIdConnectClientId = f.OidcClientId!.ReplaceTenantPropValue(_appOptions, f.Identifier, f.Id, group),
                OpenIdConnectClientSecret = f.OidcClientSecret!.ReplaceTenantPropValue(_appOptions, f.Identifier,
                f.Id, group),
                CreatedAt = DateTime.UtcNow,
                CreatedBy = "0",
                LastModified = DateTime.UtcNow,
                LastModifiedBy = "0",
                Frozen = f.Frozen,
                IsAppMasterTenant = f.IsAppMasterTenant,
                CustomFields = new Dictionary<string, string>(f.CustomFields ?? new MapField<string, string>()),
                SecretFields = new Dictionary<string, string>(f.SecretFields ?? new MapField<string, string>()),
                Logo = f.Logo,
                IsTenantGroupHead = f.IsTenantGroupHead
            };
    }

    public virtual Task<bool> TryAddAsync(ApplicationTenantInfo tenant) {
        AddToCache(tenant);
        return Task.FromResult(true);
    }

    public virtual Task<bool> TryUpdateAsync(ApplicationTenantInfo tenant) {
        AddToCache(tenant);
        return Task.FromResult(true);
    }

    public virtual Task<bool> TryRemoveAsync(string id) {
        RemoveFromCache(id);
        return Task.FromResult(true);
    }

    public virtual async Task<ApplicationTenantInfo?> TryGetByIdentifierAsync(string identifier) {
        await EnsureInitialized();
        return _index.TryGetValue(identifier, out var t) ? t : null;
    }

    /// <summary>
    /// Works for ids because AddToCache also keys each tenant by Id.
    /// </summary>
    public virtual Task<ApplicationTenantInfo?> TryGetAsync(string id) {
        return TryGetByIdentifierAsync(id);
    }

    protected virtual DelegateGetAllTenant? DelegateGetAll => null;
    protected virtual int RetryDelay => 5;

    protected async Task EnsureInitialized() {
        // Lock-free fast path; volatile makes a flag set by another thread visible here.
        if (_initialized) return;
        await _initLock.WaitAsync();
        try {
            // Checked again under the lock so that concurrent first callers load only once.
            if (_initialized) return;
            var tenants = await LoadWithRetry();
            foreach (var t in tenants ?? []) AddToCache(t);
            // An empty list still counts as loaded; only null, meaning every attempt failed, keeps
            // it false.
            _initialized = tenants != null;
        }
        finally {
            _initLock.Release();
        }
    }
    /// <summary>
    /// Reloads even when already initialized and overwrites matching keys, but entries absent from
    /// the new load stay in the index.
    /// </summary>
    protected async Task EnsureFreshInitialized() {
        await _initLock.WaitAsync();
        try {
            var tenants = await LoadWithRetry();
            foreach (var t in tenants ?? []) AddToCache(t);
            if (!_initialized) _initialized = tenants != null;
        }
        finally {
            _initLock.Release();
        }
    }

    private async Task<IEnumerable<ApplicationTenantInfo>?> LoadWithRetry() {
        // With the defaults of 20 tries and a 5-second delay, a total outage waits through 19
        // delays, 95 seconds, before giving up.
        for (int retries = RetryCount, i = 0; i < retries; i++) {
            try { return await FetchAllTenants(); }
            catch (Exception e) {
                _logger.LogWarning("Tenant load failed {Attempt}: {Msg}", i + 1, e.Message);
                if (i < retries - 1) await Task.Delay(TimeSpan.FromSeconds(RetryDelay));
            }
        }
        // After every attempt fails, null is returned rather than an exception, and the next lookup
        // loads again.
        return null;
    }

    private async Task<IEnumerable<ApplicationTenantInfo>> FetchAllTenants() {
        // An overriding delegate wins over the gRPC client and gets a default cancellation token.
        if (DelegateGetAll != null) return await DelegateGetAll(default);
        using var scope = _scopeFactory.CreateScope();

        var client = scope.ServiceProvider
            .GetTenantsStoreGrpcClient();
        // No client yields an empty list, which EnsureInitialized treats as a successful load.
        if (client == null) return [];

        var tenants = await client.GetAllAsync(new GetAllRequest { Service = _appOptions.Name });
        return tenants.Data.Items.Select(Map);
    }

    public virtual async Task<IEnumerable<ApplicationTenantInfo>> GetAllAsync() {
        await EnsureInitialized();
        // Each tenant sits under two keys, so three tenants fill six entries, and DistinctBy Id
        // returns three.
        return _index.Values.DistinctBy(f => f.Id);
    }

    protected void AddToCache(ApplicationTenantInfo tenant) {
        if (tenant == null) return;
        // When Id equals Identifier, both writes hit the same key and the tenant occupies one
        // entry.
        _index[tenant.Id] = tenant;
        _index[tenant.Identifier] = tenant;
    }

    protected void RemoveFromCache(string key) {
        // The key may be either an Id or an Identifier; the removed record supplies both, so its
        // other key goes too.
        if (_index.TryRemove(key, out var t)) {
            _index.TryRemove(t.Identifier, out _);
            _index.TryRemove(t.Id, out _);
        }
    }
}
