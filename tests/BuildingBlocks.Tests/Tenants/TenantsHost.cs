/*
 * Builds the test web host shared by the tenant tests and opens tenant scopes on it. Settings
 * supplies the app options and three tenants. Builder registers the app-settings catalogue and the
 * custom multi-tenant setup, then hands the multi-tenant builder to an optional callback.
 * TenantScopeAsync looks a tenant up in that catalogue and opens a scope bound to it, using a
 * fixed user name and id.
 */
using BuildingBlocks.LordezoTenants;
using BuildingBlocks.LordezoTenants.Models;
using BuildingBlocks.Web;
using Finbuckle.MultiTenant;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace BuildingBlocks.Tests.Tenants;

/// <summary>
/// A web host as a user writes it: three tenants in configuration (alpha and beta in group
/// "north", gamma alone), the app-settings catalogue, AddCustomMultiTenant and the caller's
/// further registrations on its builder.
/// </summary>
internal static class TenantsHost
{
    /// <summary>
    /// Beta's group is "North" and alpha's is "north", which lets the group tests show
    /// case-insensitive grouping. Only beta has a placeholder connection string, and gamma has just
    /// an id and an identifier.
    /// </summary>
    public static readonly Dictionary<string, string?> Settings = new()
    {
        ["AppOptions:Name"] = "svc",
        ["AppOptions:ServicePlatform"] = "plat",
        ["AppOptions:ServiceClusterName"] = "cluster",
        ["DevListOfApplicationTenantInfo:0:Id"] = "id-a",
        ["DevListOfApplicationTenantInfo:0:Identifier"] = "alpha",
        ["DevListOfApplicationTenantInfo:0:OpenIdConnectAuthority"] = "https://127.0.0.1:5443/a",
        ["DevListOfApplicationTenantInfo:0:OpenIdConnectClientId"] = "client-a",
        ["DevListOfApplicationTenantInfo:0:IsTenantGroupHead"] = "true",
        ["DevListOfApplicationTenantInfo:0:CustomFields:Group"] = "north",
        ["DevListOfApplicationTenantInfo:1:Id"] = "id-b",
        ["DevListOfApplicationTenantInfo:1:Identifier"] = "beta",
        ["DevListOfApplicationTenantInfo:1:OpenIdConnectAuthority"] = "https://127.0.0.1:5443/b",
        ["DevListOfApplicationTenantInfo:1:OpenIdConnectClientId"] = "client-b",
        ["DevListOfApplicationTenantInfo:1:CustomFields:Group"] = "North",
        ["DevListOfApplicationTenantInfo:1:ConnectionString"] = "Data Source=__SANEDTENANTSERVICE__-__SANEDTENANTIDENTIFIER__.db",
        ["DevListOfApplicationTenantInfo:2:Id"] = "id-c",
        ["DevListOfApplicationTenantInfo:2:Identifier"] = "gamma",
    };

    public static WebApplicationBuilder Builder(Action<MultiTenantBuilder<ApplicationTenantInfo>>? multiTenant = null)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Configuration.AddInMemoryCollection(Settings);
        builder.Services.AddValidateOptions<AppOptions>();
        // The app-settings store is registered as the catalogue service that the multi-tenant
        // setup and the tests read.
        builder.Services.AddSingleton<ILordezoTenantsService, LordezoTenantsAppSettingsStore>();
        var multiTenantBuilder = builder.Services.AddCustomMultiTenant(builder.Configuration, builder.Environment);
        // The callback runs before the builder is returned, so per-tenant options it adds are in
        // place before Build.
        multiTenant?.Invoke(multiTenantBuilder);
        return builder;
    }

    /// <summary>
    /// The lookup accepts an id or an identifier. An unknown tenant yields null, which is passed on
    /// as it is.
    /// </summary>
    public static async Task<AsyncServiceScope> TenantScopeAsync(this IServiceProvider sp, string tenantId)
        => sp.CreateTenantAsyncScope((await sp.GetRequiredService<ILordezoTenantsService>().TryGetAsync(tenantId))!, userName: "bob", userId: "u-1");
}
