// Stand-in for Finbuckle.MultiTenant (not served here), written from this project's callers.
using Finbuckle.MultiTenant.Abstractions;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;

namespace Finbuckle.MultiTenant.AspNetCore;

/// <summary>
/// Skips a challenge without a tenant when so configured; otherwise writes the tenant identifier
/// into the challenge's properties, so that a remote provider's callback, which carries no tenant
/// of its own, can be resolved from its protected state.
/// </summary>
internal sealed class MultiTenantAuthenticationService<TTenantInfo>(
    IAuthenticationSchemeProvider schemes,
    IAuthenticationHandlerProvider handlers,
    IClaimsTransformation transform,
    IOptions<AuthenticationOptions> options,
    IOptions<MultiTenantAuthenticationOptions> multiTenantOptions,
    IMultiTenantContextAccessor<TTenantInfo> accessor)
    : AuthenticationService(schemes, handlers, transform, options)
    where TTenantInfo : class, ITenantInfo, new()
{
    public override async Task ChallengeAsync(HttpContext context, string? scheme, AuthenticationProperties? properties)
    {
        var tenant = accessor.MultiTenantContext.TenantInfo;
        if (tenant == null)
        {
            if (multiTenantOptions.Value.SkipChallengeIfTenantNotResolved)
                return;
        }
        else
        {
            properties ??= new AuthenticationProperties();
            properties.Items[MultiTenantAuthenticationOptions.TenantIdentifierKey] = tenant.Identifier;
        }
        await base.ChallengeAsync(context, scheme, properties);
    }
}
