/*
 * Tests the tenant catalogue implementations: the app-settings store, the default store that wraps
 * a registered multi-tenant store, the gRPC-backed store, and retry after a failed first load. All
 * except the gRPC test read the three tenants from TenantsHost.Settings. The gRPC test needs a
 * tenants store running at StoreAddress.
 */
using App.Grpc.Protobuf.LordezoTenantsStore.v0101.DTO;
using BuildingBlocks.LordezoTenants;
using BuildingBlocks.LordezoTenants.Models;
using BuildingBlocks.Web;
using Finbuckle.MultiTenant.Abstractions;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BuildingBlocks.Tests.Tenants;

public class TenantStoreTests
{
    /// <summary>
    /// The environment variable overrides the default local address of the remote tenants store.
    /// </summary>
    private static readonly Uri StoreAddress = new(Environment.GetEnvironmentVariable("BB_TEST_TENANTS_STORE") ?? "http://127.0.0.1:5101");

    [Fact(Timeout = 20000)]
    public async Task App_settings_store_lists_each_tenant_once_and_finds_it_by_id_or_identifier()
    {
        await using var app = TenantsHost.Builder().Build();
        var store = app.Services.GetRequiredService<ILordezoTenantsService>();

        // Each tenant appears once; Order() sorts them so the check does not depend on store
        // order.
        Assert.Equal(["alpha", "beta", "gamma"], (await store.GetAllAsync()).Select(t => t.Identifier).Order());
        // "BETA" finds beta, so identifier lookup ignores case.
        Assert.Equal("id-b", (await store.TryGetAsync("BETA"))?.Id);
        // TryGetByIdentifierAsync also accepts an id: "id-c" returns gamma.
        Assert.Equal("gamma", (await store.TryGetByIdentifierAsync("id-c"))?.Identifier);
        Assert.Null(await store.TryGetAsync("unknown"));
    }

    [Fact(Timeout = 20000)]
    public async Task Default_store_serves_the_registered_stores_tenants_with_their_placeholders_filled()
    {
        await using var sp = new ServiceCollection().AddLogging()
            .AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(TenantsHost.Settings).Build())
            .AddSingleton<IMultiTenantStore<ApplicationTenantInfo>, LordezoTenantsAppSettingsStore>()
            .AddSingleton<ILordezoTenantsService, LordezoTenantsServiceDefaultStore>()
            .BuildServiceProvider();
        var store = sp.GetRequiredService<ILordezoTenantsService>();

        Assert.Equal(["alpha", "beta", "gamma"], (await store.GetAllAsync()).Select(t => t.Identifier).Order());
        var beta = await store.TryGetAsync("BETA");
        // Beta's connection string template has its placeholders filled with the service name
        // "svc" and the identifier "beta".
        Assert.Equal(("Data Source=svc-beta.db", "id-b"), (beta?.ConnectionString, beta?.TenantId));
        Assert.Null(await store.TryGetByIdentifierAsync("unknown"));
    }

    [Fact(Timeout = 20000)]
    public async Task Default_store_as_the_hosts_catalogue_reads_the_hosts_store_and_not_itself()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Configuration.AddInMemoryCollection(TenantsHost.Settings);
        builder.Services.AddValidateOptions<AppOptions>();
        builder.Services.AddSingleton<IMultiTenantStore<ApplicationTenantInfo>, LordezoTenantsAppSettingsStore>();
        builder.Services.AddSingleton<ILordezoTenantsService, LordezoTenantsServiceDefaultStore>();
        builder.Services.AddCustomMultiTenantWithoutAuth(builder.Configuration, builder.Environment);
        await using var app = builder.Build();
        var store = app.Services.GetRequiredService<IMultiTenantStore<ApplicationTenantInfo>>();
        // WaitAsync caps each lookup at five seconds, so a lookup that never completes fails this
        // test instead of running into the 20-second timeout.
        var wait = TimeSpan.FromSeconds(5);

        Assert.Null(await store.TryGetAsync("unknown").WaitAsync(wait));
        Assert.Equal(["alpha", "beta", "gamma"], (await store.GetAllAsync().WaitAsync(wait)).Select(t => t.Identifier).Order());
    }

    [Fact(Timeout = 20000)]
    public async Task Grpc_store_loads_the_remote_tenants_with_their_placeholders_filled()
    {
        var services = new ServiceCollection().AddLogging()
            .AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(TenantsHost.Settings).Build())
            .AddValidateOptions<AppOptions>()
            .AddCustomTenantsStoreGrpcClient(configureClient: (_, o) => o.Address = StoreAddress)
            .AddSingleton<ILordezoTenantsService, LordezoTenantsService>();
        await using var sp = services.BuildServiceProvider();
        var store = sp.GetRequiredService<ILordezoTenantsService>();

        // The remote store returns the tenants it holds; here three are expected.
        Assert.Equal(3, (await store.GetAllAsync()).Count());
        var beta = await store.TryGetByIdentifierAsync("BETA");
        // These values come from the remote store's data, with the connection string placeholders
        // filled.
        Assert.Equal(("Data Source=svc-beta.db", "svc", "north"), (beta?.ConnectionString, beta?.OpenIdConnectClientId, beta?.CustomFields?["Group"]));

        var client = sp.GetRequiredService<IAppTenantsStoreGrpcClient>();
        // The request is kept so its Context can be inspected after the call.
        var request = new TryGetRequest { Id = beta!.Id, Context = { ["ArgsReplaceMode"] = "0" } };
        Assert.Equal("beta", (await client.TryGetAsync(request)).Data.Identifier);
        // The client keeps the caller's ArgsReplaceMode and adds the AppOptions as JSON carrying
        // Name "svc".
        Assert.Equal(("0", true), (request.Context["ArgsReplaceMode"], request.Context["AppOptions"].Contains("\"Name\":\"svc\"")));
        Assert.Null((await client.TryGetByIdentifierAsync(new TryGetByIdentifierRequest { Identifier = "unknown" })).Data);
    }

    [Fact(Timeout = 20000)]
    public async Task A_catalogue_whose_first_load_failed_loads_again_on_the_next_lookup()
    {
        await using var sp = new ServiceCollection().AddLogging().BuildServiceProvider();
        var store = new FlakyStore(sp.GetRequiredService<IServiceScopeFactory>());

        // The first load throws and only one attempt is allowed, so the lookup returns null
        // instead of throwing.
        Assert.Null(await store.TryGetAsync("alpha"));
        // Because that load failed, the next lookup loads again and now finds alpha.
        Assert.Equal("id-a", (await store.TryGetAsync("alpha"))?.Id);
    }

    /// <summary>A catalogue with one load attempt whose store is unreachable the first time.</summary>
    private sealed class FlakyStore(IServiceScopeFactory scopeFactory)
        : LordezoTenantsService(Microsoft.Extensions.Logging.Abstractions.NullLogger<LordezoTenantsService>.Instance, scopeFactory)
    {
        /// <summary>
        /// Counts calls to DelegateGetAll; only call 1 fails.
        /// </summary>
        private int _loads;
        /// <summary>
        /// A single attempt, so the first failure is not retried within the same lookup.
        /// </summary>
        protected override int RetryCount { get; set; } = 1;
        protected override DelegateGetAllTenant DelegateGetAll => _ => ++_loads == 1
            ? throw new HttpRequestException("unreachable")
            : Task.FromResult<IEnumerable<ApplicationTenantInfo>>([new() { Id = "id-a", Identifier = "alpha" }]);
    }
}
