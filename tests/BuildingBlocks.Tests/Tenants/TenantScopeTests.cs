/*
 * Checks that tenant scopes bind tenant and user data to the services resolved in them. It also
 * covers the shared service provider and the placeholder substitution helpers. Scopes come from
 * TenantsHost.TenantScopeAsync, which always sets the same user name and id. The last tests call
 * the string helpers directly without a host.
 */
using BuildingBlocks.Core;
using BuildingBlocks.LordezoTenants;
using BuildingBlocks.Web;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BuildingBlocks.Tests.Tenants;

public class TenantScopeTests
{
    /// <summary>
    /// Captures the provider that the scope injects, to show what a scoped consumer actually
    /// receives.
    /// </summary>
    private record TenantBound(ICurrentTenantAndUserProvider Provider);

    [Fact(Timeout = 20000)]
    public async Task A_tenant_scope_gives_its_services_that_tenant_and_leaves_the_caller_alone()
    {
        var builder = TenantsHost.Builder();
        builder.Services.AddScoped<TenantBound>();
        await using var app = builder.Build();

        await using (var alpha = await app.Services.TenantScopeAsync("alpha"))
        {
            var p = alpha.ServiceProvider.GetRequiredService<TenantBound>().Provider;
            // Alpha is looked up by identifier; its group is the configured "north", and the user
            // is the fixed name set by TenantScopeAsync.
            Assert.Equal(("id-a", "north", "bob"), (p.GetCurrentTenantId(), p.GetCurrentTenantGroupId(), p.GetCurrentUserName()));
        }
        await using (var gamma = await app.Services.TenantScopeAsync("id-c"))
        {
            var p = gamma.ServiceProvider.GetRequiredService<TenantBound>().Provider;
            // Gamma is looked up by id and has no group, so the group id falls back to its tenant
            // id "id-c".
            Assert.Equal(("gamma", "id-c"), (p.GetCurrentTenantIdentifier(), p.GetCurrentTenantGroupId()));
        }
        await using var callerScope = app.Services.CreateAsyncScope();
        // A plain scope outside any tenant scope sees an empty tenant id, so the tenant scopes
        // above did not leak into it.
        Assert.Equal("", callerScope.ServiceProvider.GetRequiredService<ICurrentTenantAndUserProvider>().GetCurrentTenantId());
    }

    [Fact(Timeout = 20000)]
    public async Task The_shared_service_provider_resolves_in_the_shared_tenant_with_the_callers_user()
    {
        var builder = TenantsHost.Builder();
        builder.Services.AddCustomSharedServiceProvider();
        await using var app = builder.Build();
        await using var alpha = await app.Services.TenantScopeAsync("alpha");

        using (var shared = alpha.ServiceProvider.GetSharedServiceProvider())
        {
            var p = shared.GetSharedRequiredService<ICurrentTenantAndUserProvider>();
            // The shared provider switches to the "shared" tenant but carries the caller's user id
            // and name.
            Assert.Equal(("shared", "shared", "u-1", "bob"), (p.GetCurrentTenantId(), p.GetCurrentApplicationTenantInfo()?.Name, p.GetCurrentUserId(), p.GetCurrentUserName()));
        }
        // Disposing the shared provider leaves the alpha scope still on alpha.
        Assert.Equal("id-a", alpha.ServiceProvider.GetRequiredService<ICurrentTenantAndUserProvider>().GetCurrentTenantId());
    }

    [Fact(Timeout = 20000)]
    public async Task The_shared_service_provider_names_the_user_unknown_when_the_caller_has_none()
    {
        var builder = TenantsHost.Builder();
        builder.Services.AddCustomSharedServiceProvider();
        await using var app = builder.Build();
        await using var caller = app.Services.CreateAsyncScope();

        using var shared = caller.ServiceProvider.GetSharedServiceProvider();
        // The caller scope has no user set, so the shared provider supplies "Unknown".
        Assert.Equal("Unknown", shared.GetSharedRequiredService<ICurrentTenantAndUserProvider>().GetCurrentUserName());
    }

    [Fact(Timeout = 20000)]
    public async Task Context_value_resolver_replaces_known_tokens_in_strings_and_object_graphs()
    {
        var builder = TenantsHost.Builder();
        builder.Services.AddScoped<IContextValueResolver, ContextValueResolver>();
        await using var app = builder.Build();
        await using var beta = await app.Services.TenantScopeAsync("beta");
        var resolver = beta.ServiceProvider.GetRequiredService<IContextValueResolver>();

        // Beta's group comes out as "North", its configured case, and the unrecognised __OTHER__
        // token stays as written.
        Assert.Equal("cluster/svc/plat/beta/id-b/North/__OTHER__",
            resolver.Resolve("__SANEDTENANTSERVICECLUSTER__/__SANEDTENANTSERVICE__/__SERVICEPLATFORM__/__SANEDTENANTIDENTIFIER__/__SANEDTENANTID__/__SANEDTENANTGROUP__/__OTHER__"));
        // Resolve walks into nested objects: the inner Holder's Text is replaced, not only the
        // top-level one.
        Assert.Equal("db-beta", resolver.Resolve(new Holder { Inner = new Holder { Text = "db-__SANEDTENANTIDENTIFIER__" } }).Inner!.Text);
    }

    private class Holder
    {
        public string? Text { get; set; }
        public Holder? Inner { get; set; }
    }

    [Fact]
    public void Placeholders_fall_back_to_the_service_name_and_the_tenant_id()
    {
        // No ServiceClusterName is set here, so the cluster token falls back to Name "svc".
        var options = new AppOptions { Name = "svc", ServicePlatform = "plat" };
        const string value = "__SANEDTENANTSERVICECLUSTER__.__SANEDTENANTSERVICE__.__SERVICEPLATFORM__.__SANEDTENANTIDENTIFIER__.__SANEDTENANTID__.__SANEDTENANTGROUP__";

        // With tenant arguments, the group token becomes the tenant id "id-a".
        Assert.Equal("svc.svc.plat.alpha.id-a.id-a", value.ReplaceTenantPropValue(options, "alpha", "id-a", " "));
        // Without tenant arguments, only the service tokens are replaced and the tenant tokens
        // stay as they are.
        Assert.Equal("svc.svc.plat.__SANEDTENANTIDENTIFIER__.__SANEDTENANTID__.__SANEDTENANTGROUP__", value.ReplaceTenantPropValue(options));
    }

    [Fact]
    public void Only_the_spa_login_path_and_the_extra_urls_may_redirect_to_sign_in()
        => Assert.Equal((true, true, false), ("/OAUTH/spalogin".UriAllowedToRedirectsToLogin(), "/api/Extra".UriAllowedToRedirectsToLogin(["/extra"]), "/api/x".UriAllowedToRedirectsToLogin(["/extra"])));
}
