/*
 * Drives real HTTP requests through the multi-tenant middleware. The first test checks how request
 * headers pick the tenant and its per-tenant sign-in options. The second starts a small HTTPS
 * identity provider serving per-tenant discovery documents and one signing key. It then shows that
 * a bearer token passes only for the tenant whose authority issued it and whose client it targets.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using BuildingBlocks.LordezoTenants;
using BuildingBlocks.Web;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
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
        // The endpoint returns "none" when no tenant resolved; otherwise it returns the identifier
        // and the OpenID Connect client id taken from the named options for the current tenant.
        app.MapGet("/", (ICurrentTenantAndUserProvider p, IOptionsMonitor<OpenIdConnectOptions> oidc) =>
            p.GetCurrentApplicationTenantInfo() is null ? "none" : $"{p.GetCurrentTenantIdentifier()}|{oidc.Get(OpenIdConnectDefaults.AuthenticationScheme).ClientId}");
        await app.StartAsync();
        // After StartAsync, app.Urls holds the port actually bound, not 0.
        using var http = new HttpClient { BaseAddress = new Uri(app.Urls.First()) };

        async Task<string> Get(params (string Name, string Value)[] headers)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "/");
            foreach (var (name, value) in headers) request.Headers.Add(name, value);
            return await (await http.SendAsync(request)).Content.ReadAsStringAsync();
        }

        Assert.Equal("alpha|client-a", await Get(("TenantId", "id-a")));
        // When both headers are present, TenantIdentifier wins over TenantId.
        Assert.Equal("beta|client-b", await Get(("TenantId", "id-a"), ("TenantIdentifier", "beta")));
        // An unknown id and a request with no tenant header both leave the tenant unresolved, and
        // the request still gets a response.
        Assert.Equal("none", await Get(("TenantId", "unknown")));
        Assert.Equal("none", await Get());
    }

    [Fact(Timeout = 20000)]
    public async Task A_bearer_token_is_accepted_only_for_the_tenant_whose_authority_issued_it_for_its_client()
    {
        // The identity provider, on HTTPS as the options require: per tenant path ("a", "b") a
        // discovery document with that tenant's issuer, and the signing key.
        using var cert = new CertificateRequest("CN=127.0.0.1", ECDsa.Create(), HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-1), DateTimeOffset.UtcNow.AddHours(1));
        // A KeyId is set so the token header and the published key carry the same kid, letting the
        // validator find the key.
        var key = new RsaSecurityKey(RSA.Create(2048)) { KeyId = "k" };
        // false exports only the public modulus and exponent, which is all the JWKS needs.
        var p = key.Rsa.ExportParameters(false);
        var idpBuilder = WebApplication.CreateSlimBuilder();
        idpBuilder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0, l => l.UseHttps(cert)));
        await using var idp = idpBuilder.Build();
        // Each tenant path gets its own issuer, built from the request host, while both documents
        // point at one shared JWKS endpoint.
        idp.MapGet("/{t}/.well-known/openid-configuration", (HttpRequest r, string t) => new Dictionary<string, string>
            { ["issuer"] = $"https://{r.Host}/{t}", ["jwks_uri"] = $"https://{r.Host}/jwks" });
        idp.MapGet("/jwks", () => new { keys = new[] { new { kty = "RSA", use = "sig", kid = key.KeyId, n = Base64UrlEncoder.Encode(p.Modulus), e = Base64UrlEncoder.Encode(p.Exponent) } } });
        await idp.StartAsync();
        var authority = idp.Urls.First();

        var builder = TenantsHost.Builder(mt => mt.WithCustomPerTenantJwtBearerOptions(mt.Services));
        // This later configuration source overrides the authorities in TenantsHost.Settings,
        // pointing tenants 0 and 1 at this provider.
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["DevListOfApplicationTenantInfo:0:OpenIdConnectAuthority"] = authority + "/a",
            ["DevListOfApplicationTenantInfo:1:OpenIdConnectAuthority"] = authority + "/b",
        });
        // The backchannel accepts only this self-signed certificate, matched by thumbprint, when
        // the bearer handler fetches discovery and keys.
        builder.Services.AddAuthorization().AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(o =>
            o.BackchannelHttpHandler = new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, c, _, _) => c?.Thumbprint == cert.Thumbprint });
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        await using var app = builder.Build();
        app.UseCustomMultiTenant();
        app.UseAuthentication();
        app.UseAuthorization();
        app.MapGet("/", () => "ok").RequireAuthorization();
        await app.StartAsync();
        using var http = new HttpClient { BaseAddress = new Uri(app.Urls.First()) };
        // Every token is issued under authority "/a"; only the audience varies.
        string Token(string audience) => new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Issuer = authority + "/a",
            Audience = audience,
            Claims = new Dictionary<string, object> { ["sub"] = "bob" },
            Expires = DateTime.UtcNow.AddMinutes(5),
            SigningCredentials = new SigningCredentials(key, SecurityAlgorithms.RsaSha256),
        });

        async Task<HttpStatusCode> Get(string tenantId, string audience = "client-a")
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "/") { Headers = { { "TenantId", tenantId }, { "Authorization", "Bearer " + Token(audience) } } };
            return (await http.SendAsync(request)).StatusCode;
        }

        Assert.Equal(HttpStatusCode.OK, await Get("id-a"));
        // Beta's options expect issuer "/b" and client "client-b", so tenant a's token is
        // rejected.
        Assert.Equal(HttpStatusCode.Unauthorized, await Get("id-b"));
        // Issued by the tenant's authority, but for another client application.
        Assert.Equal(HttpStatusCode.Unauthorized, await Get("id-a", "other-app"));
    }
}
