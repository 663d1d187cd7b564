/*
 * Sets up multi-tenant request handling and per-tenant OpenID Connect or JWT bearer
 * authentication, and fills tenant placeholder tokens in configuration strings.
 * UseCustomMultiTenant copies the TenantId and TenantIdentifier request headers into
 * HttpContext.Items. The delegate strategy registered in AddCustomMultiTenantWithoutAuth then
 * reads those items to look the tenant up in the LordezoTenantsService store. The per-tenant
 * option callbacks build each handler's authority, metadata address and client settings from the
 * resolved ApplicationTenantInfo. The OIDC challenge appends a redirectUri query to the callback
 * address, and OnTokenValidated reads it back to redirect after sign-in.
 */
using Finbuckle.MultiTenant;
using Finbuckle.MultiTenant.AspNetCore;
using BuildingBlocks.LordezoTenants.Models;
using BuildingBlocks.Web;
using MediatR;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;

using Microsoft.Data.SqlClient;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace BuildingBlocks.LordezoTenants;

public static partial class Extensions
{
    const int TENANT_PATH_INDEX = 1;
    public static bool UriAllowedToRedirectsToLogin(this string url, string[] addtionalAllowedUrls = null)
    {
        // Both sides are lowercased, so matching is a case-insensitive substring test anywhere in
        // the path. For example, "/app/oauth/spalogin" matches the built-in entry, and each extra
        // entry is matched the same way.
        return url.ToLower().Contains("OAuth/SpaLogin".ToLower()) ||
                            (addtionalAllowedUrls != null && addtionalAllowedUrls.Any(f => url.ToLower().Contains(f.ToLower())));
    }
    /// <summary>
    /// An empty or whitespace cluster falls back to the service name, and an empty group falls back
    /// to the tenant id. For example, "db-__SANEDTENANTGROUP__" with id "t1" and no group becomes
    /// "db-t1".
    /// </summary>
    static string ReplaceTenantPropValue(this string val, string sanedtenantservice, string identifier, string id, string platform = "Lordezo", string serviceCluster = null, string tenantGroup = null)
      => val.Replace("__SANEDTENANTSERVICECLUSTER__", String.IsNullOrWhiteSpace(serviceCluster) ? sanedtenantservice : serviceCluster).Replace("__SANEDTENANTSERVICE__", sanedtenantservice).Replace("__SANEDTENANTIDENTIFIER__", identifier).Replace("__SANEDTENANTID__", id)
        .Replace("__SANEDTENANTGROUP__", String.IsNullOrWhiteSpace(tenantGroup) ? id : tenantGroup)
        .Replace("__SERVICEPLATFORM__", platform);


    /// <summary>
    /// The service name comes from AppOptions.Name and the platform from
    /// AppOptions.ServicePlatform, so the "Lordezo" default is not used on this path.
    /// </summary>
    public static string ReplaceTenantPropValue(this string val, BuildingBlocks.Web.AppOptions appOptions, string identifier, string id, string tenantGroup)
      => ReplaceTenantPropValue(val, appOptions.Name, identifier, id, appOptions.ServicePlatform, appOptions.ServiceClusterName, tenantGroup);

    /// <summary>
    /// Fills the service tokens only; the tenant tokens stay.
    /// </summary>
    public static string ReplaceTenantPropValue(this string val, BuildingBlocks.Web.AppOptions appOptions)
      => val.Replace("__SANEDTENANTSERVICECLUSTER__", String.IsNullOrWhiteSpace(appOptions.ServiceClusterName) ? appOptions.Name : appOptions.ServiceClusterName)
        .Replace("__SANEDTENANTSERVICE__", appOptions.Name).Replace("__SERVICEPLATFORM__", appOptions.ServicePlatform);

    /// <summary>
    /// Only the OIDC options for the default OpenIdConnect scheme are configured, and they are
    /// rebuilt from the resolved tenant's authority, client id and secret.
    /// </summary>
    public static MultiTenantBuilder<ApplicationTenantInfo> WithCustomPerTenantOpenIdConnectOptions(this MultiTenantBuilder<ApplicationTenantInfo> finbuckleMultiTenantBuilder, IServiceCollection services, string[] addtionalAllowedUrls = null)
    {



        // This will configure the OpenID Connect handler per tenant.
        services.ConfigurePerTenant<OpenIdConnectOptions, ApplicationTenantInfo>(OpenIdConnectDefaults.AuthenticationScheme, (x, tenantInfo) =>
        {
            x.Authority = tenantInfo.OpenIdConnectAuthority;
            x.ClientId = tenantInfo.OpenIdConnectClientId;
            x.ClientSecret = tenantInfo.OpenIdConnectClientSecret;
            // The discovery document is expected directly under the tenant authority, so the
            // authority must not end in a slash.
            x.MetadataAddress = tenantInfo.OpenIdConnectAuthority + "/.well-known/openid-configuration";
            x.RequireHttpsMetadata = true;
            // Clearing drops the handler's default scopes, so exactly openid, email and roles are
            // requested.
            x.Scope.Clear();
            x.Scope.Add("openid");
            x.Scope.Add("email");
            x.Scope.Add("roles");

            x.ResponseType = "code";
            // Unspecified leaves the SameSite attribute off these cookies, so the browser applies
            // its own default when the identity provider posts back.
            x.NonceCookie.SameSite = Microsoft.AspNetCore.Http.SameSiteMode.Unspecified;
            x.CorrelationCookie.SameSite = Microsoft.AspNetCore.Http.SameSiteMode.Unspecified;
            // The audience is not checked here, unlike the bearer setup, which requires the
            // tenant's client id. Roles map to ClaimTypes.Role so role checks see them.
            x.TokenValidationParameters = new Microsoft.IdentityModel.Tokens.TokenValidationParameters
            {
                NameClaimType = "name",
                RoleClaimType = ClaimTypes.Role,
                ValidateIssuer = true,
                ValidateAudience = false,
                ValidateLifetime = true,

            };

            x.Events.OnTokenValidated = ctx =>
            {
                var claimsIdentity = (System.Security.Claims.ClaimsIdentity)ctx.Principal.Identity;
                var claimsToRemoveList = new List<Claim>();
                // FindFirst returns null for an absent claim, and only the first claim of each
                // type is collected.
                claimsToRemoveList.Add(claimsIdentity.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/givenname"));
                claimsToRemoveList.Add(claimsIdentity.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/surname"));
                claimsToRemoveList.Add(claimsIdentity.FindFirst("http://schemas.microsoft.com/claims/authnclassreference"));
                claimsToRemoveList.Add(claimsIdentity.FindFirst("locale"));
                claimsToRemoveList.Add(claimsIdentity.FindFirst("email_verified"));
                claimsToRemoveList.Add(claimsIdentity.FindFirst("aud"));
                claimsToRemoveList.Add(claimsIdentity.FindFirst("preferred_username"));

                // Nulls are filtered out, and the list is copied before removal so the identity is
                // not changed while being read.
                claimsToRemoveList.Where(f => f != null)
                .ToList()
                .ForEach(c =>
                {
                    claimsIdentity.RemoveClaim(c);
                });


                // This redirectUri is the one OnRedirectToIdentityProvider appended to the
                // callback address, so it returns here on the callback request.
                if (ctx.Request.Query.TryGetValue("redirectUri",
    out StringValues returnUrl))
                {
                    // The redirect happens only for a local path or an absolute address on the
                    // request's own host, as checked by IsRedirectToRequestHost.
                    if (!string.IsNullOrEmpty(returnUrl) && IsRedirectToRequestHost(ctx.Request, returnUrl.ToString()))
                    {
                        // Success settles authentication with the current, trimmed principal, and
                        // the response then points at the checked address.
                        ctx.Success();

                        ctx.Response.Redirect(returnUrl);
                    }
                }


                return Task.CompletedTask;
            };

            x.SaveTokens = false;
            // Only paths accepted by UriAllowedToRedirectsToLogin are sent to the identity
            // provider. Every other unauthenticated request gets a bare 401 instead of a login
            // redirect.
            x.Events.OnRedirectToIdentityProvider = ctx =>
            {
                if (ctx.Request.Path.HasValue)
                    if (ctx.Request.Path.Value.UriAllowedToRedirectsToLogin(addtionalAllowedUrls))
                    {
                        var incommingRUri = ctx.ProtocolMessage.RedirectUri;
                        if (incommingRUri.StartsWith("http://") && !incommingRUri.Contains("localhost"))
                        {
                            incommingRUri = incommingRUri.Replace("http://", "https://");
                        }
                            
                        
                        // For a Microsoft login issuer nothing is appended. Otherwise the suffix
                        // is "?redirectUri=" followed by the URL-encoded full address of the
                        // current request.
                        var addRUri = ctx.ProtocolMessage.IssuerAddress.Contains("https://login.microsoftonline.com/") ? "" : QueryString.Create(new Dictionary<string, string>()
                  {
                      {
                          "redirectUri" ,
                          UriHelper.GetEncodedUrl(ctx.Request)
                      }
                  }).ToString();
                        ctx.ProtocolMessage.RedirectUri = incommingRUri + addRUri;
                        return Task.CompletedTask;
                    }


                // HandleResponse stops the handler's default redirect, so the client sees only the
                // status code.
                ctx.Response.StatusCode = 401;
                ctx.HandleResponse();
                return Task.CompletedTask;
            };
        });
        return finbuckleMultiTenantBuilder;

    }


    private static bool IsRedirectToRequestHost(HttpRequest request, string url)
    {
        // Paths starting with "//" or "/\" are rejected because browsers treat them as addresses
        // on another host. Relative paths without a leading slash fail the absolute-URI parse and
        // are rejected too.
        if (url.StartsWith('/'))
            return !url.StartsWith("//") && !url.StartsWith("/\\");
        return Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
            && string.Equals(uri.Host, request.Host.Host, StringComparison.OrdinalIgnoreCase)
            && (!request.Host.Port.HasValue || request.Host.Port.Value == uri.Port);
    }

    public static MultiTenantBuilder<ApplicationTenantInfo> WithCustomPerTenantJwtBearerOptions(this MultiTenantBuilder<ApplicationTenantInfo> finbuckleMultiTenantBuilder, IServiceCollection services, string[] addtionalAllowedUrls = null)
    {
        // This will configure the JWT bearer handler per tenant.
        services.ConfigurePerTenant<Microsoft.AspNetCore.Authentication.JwtBearer.JwtBearerOptions, ApplicationTenantInfo>(Microsoft.AspNetCore.Authentication.JwtBearer.JwtBearerDefaults.AuthenticationScheme, (opts, tenantInfo) =>
        {
            opts.MetadataAddress = tenantInfo.OpenIdConnectAuthority + "/.well-known/openid-configuration";
            opts.Events = new Microsoft.AspNetCore.Authentication.JwtBearer.JwtBearerEvents
            {
                OnMessageReceived = context =>
                {
                    // The query value is checked first, and because of the short-circuit the
                    // Authorization header is read only when no access_token parameter exists.
                    if (!(context.Request.Query.TryGetValue("access_token", out var accessTokenUriValues) ||
                        context.Request.Headers.TryGetValue("Authorization", out accessTokenUriValues)))
                    {
                        return Task.CompletedTask;
                    }

                    // More than one value in either source fails with 401, even though the message
                    // names only the query parameter.
                    if (accessTokenUriValues.Count > 1)
                    {
                        context.Response.StatusCode = 401;
                        context.Fail("Only one 'access_token' query string parameter can be defined. " +
                        $"However, {accessTokenUriValues.Count:N0} were included in the request.");
                        return Task.CompletedTask;
                    }

                    // The "Bearer " prefix and every space are stripped, so "Bearer abc.def"
                    // becomes "abc.def". A null first value stays null and fails the next check.
                    var accessTokenQueryStringValue = accessTokenUriValues.First()?.Replace("Bearer ", "").Replace("bearer ", "").Replace(" ", "").Trim();
                    if (string.IsNullOrWhiteSpace(accessTokenQueryStringValue))
                    {
                        context.Response.StatusCode = 401;
                        context.Fail("The 'access_token' query string parameter was defined, but a value to represent the token was not included.");
                        return Task.CompletedTask;
                    }

                    // Setting Token makes the handler validate this value instead of parsing the
                    // header itself.
                    context.Token = accessTokenQueryStringValue;
                    return Task.CompletedTask;
                }
            };
            opts.Authority = tenantInfo.OpenIdConnectAuthority;
            opts.MetadataAddress = tenantInfo.OpenIdConnectAuthority + "/.well-known/openid-configuration";
            opts.RequireHttpsMetadata = true;
            // The token's audience must equal the tenant's client id, and issuer, lifetime and
            // signing key are all validated against the tenant's metadata.
            opts.TokenValidationParameters = new Microsoft.IdentityModel.Tokens.TokenValidationParameters
            {
                 ValidateIssuer = true,
                ValidateAudience = true,
                ValidAudience = tenantInfo.OpenIdConnectClientId,
                ValidateLifetime = true,
                 ValidateIssuerSigningKey = true
                
            };


        });
        return finbuckleMultiTenantBuilder;
    }
    /// <summary>
    /// Resolves each request's tenant from the TenantIdentifier, else TenantId, item that
    /// UseCustomMultiTenant sets, in the catalogue: the one registered before (as
    /// ILordezoTenantsService), else the remote LordezoTenantsService; one singleton serves as both
    /// catalogue and store.
    /// </summary>
    public static MultiTenantBuilder<ApplicationTenantInfo> AddCustomMultiTenantWithoutAuth(this IServiceCollection services, IConfiguration configuration, IWebHostEnvironment env)
    {
        services.AddHttpContextAccessor();
        services.TryAddScoped<ICurrentTenantAndUserProvider, CurrentTenantAndUserProvider>();
        // TryAdd keeps any ILordezoTenantsService registered earlier.
        services.TryAddSingleton<ILordezoTenantsService, LordezoTenantsService>();
        // The concrete type is resolved through the interface registration, so the store and
        // ILordezoTenantsService share one instance.
        services.TryAddSingleton(sp => (LordezoTenantsService)sp.GetRequiredService<ILordezoTenantsService>());
        // TenantIdentifier wins over TenantId. A missing or non-string item gives null, and the
        // tenant stays unresolved.
        return services.AddMultiTenant<ApplicationTenantInfo>()
            .WithDelegateStrategy(ctx => Task.FromResult((ctx.Items["TenantIdentifier"] ?? ctx.Items["TenantId"]) as string))
            .WithStore<LordezoTenantsService>(ServiceLifetime.Singleton);
    }

    /// <summary>
    /// No extra allowed URLs are passed, so only OAuth/SpaLogin paths get an OIDC login redirect.
    /// When no tenant resolves, the challenge is skipped.
    /// </summary>
    public static MultiTenantBuilder<ApplicationTenantInfo> AddCustomMultiTenant(this IServiceCollection services, IConfiguration configuration, IWebHostEnvironment env)
        => services.AddCustomMultiTenantWithoutAuth(configuration, env).WithPerTenantAuthentication(op =>
    {
        op.SkipChallengeIfTenantNotResolved = true;
    }).WithCustomPerTenantOpenIdConnectOptions(services);

    public static IApplicationBuilder UseCustomMultiTenant(this IApplicationBuilder app)
    {
        app.Use(async (ctx, next) =>
        {
            // A TenantId item set by earlier middleware is kept, and the headers are then ignored.
            if (ctx.Items["TenantId"] == null)
            {
                if (ctx.Request.Headers.TryGetValue("TenantId", out var lordezoTenantId))
                {
                    ctx.Items["TenantId"] = lordezoTenantId.ToString();
                    // TenantIdentifier is read only alongside a TenantId header. With TenantId=42
                    // and TenantIdentifier=acme, the strategy resolves "acme".
                    if (ctx.Request.Headers.TryGetValue("TenantIdentifier", out var TenantIdentifier))
                    {
                        ctx.Items["TenantIdentifier"] = TenantIdentifier.ToString();
                    }


                }

            }


            await next.Invoke();
        });

        // This must follow the header-copying middleware, because the strategy reads the items it
        // sets.
        app.UseMultiTenant();
        return app;
    }

}
