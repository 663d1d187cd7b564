// Stand-in for Finbuckle.MultiTenant (not served here), written from this project's callers.
using Finbuckle.MultiTenant.AspNetCore;
using Finbuckle.MultiTenant.Internal;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace Finbuckle.MultiTenant;

public static class MultiTenantApplicationBuilderExtensions
{
    /// <summary>
    /// Resolves each request's tenant from the registered strategies and stores; an absent or
    /// unknown identifier leaves the request without a tenant.
    /// </summary>
    public static IApplicationBuilder UseMultiTenant(this IApplicationBuilder app)
    {
        var tenantInfoType = app.ApplicationServices.GetRequiredService<MultiTenantRegistration>().TenantInfoType;
        return app.UseMiddleware(typeof(MultiTenantMiddleware<>).MakeGenericType(tenantInfoType));
    }
}
