using BuildingBlocks.LordezoTenants;
using BuildingBlocks.Web;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Options;
using Xunit;

namespace BuildingBlocks.Tests.Tenants;

public class MultiTenantRequestTests
{
    [Fact(Timeout = 20000)]
    public async Task A_request_resolves_its_tenant_and_its_sign_in_options_from_the_headers()
    {
        var builder = TenantsHost.Builder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        await using var app = builder.Build();
        app.UseCustomMultiTenant();
        app.MapGet("/", (ICurrentTenantAndUserProvider p, IOptionsMonitor<OpenIdConnectOptions> oidc) =>
            p.GetCurrentApplicationTenantInfo() is null ? "none" : $"{p.GetCurrentTenantIdentifier()}|{oidc.Get(OpenIdConnectDefaults.AuthenticationScheme).ClientId}");
        await app.StartAsync();
        using var http = new HttpClient { BaseAddress = new Uri(app.Urls.First()) };

        async Task<string> Get(params (string Name, string Value)[] headers)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "/");
            foreach (var (name, value) in headers) request.Headers.Add(name, value);
            return await (await http.SendAsync(request)).Content.ReadAsStringAsync();
        }

        Assert.Equal("alpha|client-a", await Get(("TenantId", "id-a")));
        Assert.Equal("beta|client-b", await Get(("TenantId", "id-a"), ("TenantIdentifier", "beta")));
        Assert.Equal("none", await Get(("TenantId", "unknown")));
        Assert.Equal("none", await Get());
    }
}
