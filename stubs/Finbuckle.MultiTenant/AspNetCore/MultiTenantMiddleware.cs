// Stand-in for Finbuckle.MultiTenant (not served here), written from this project's callers.
using Finbuckle.MultiTenant.Abstractions;
using Finbuckle.MultiTenant.Internal;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Finbuckle.MultiTenant.AspNetCore;

/// <summary>
/// Resolves the request's tenant, which stays current for the rest of the pipeline. The context is
/// set here, not in the resolver, as an async-local value set in an awaited callee does not flow back.
/// </summary>
internal sealed class MultiTenantMiddleware<TTenantInfo>(RequestDelegate next, IMultiTenantContextAccessor<TTenantInfo> accessor)
    where TTenantInfo : class, ITenantInfo, new()
{
    public async Task InvokeAsync(HttpContext context)
    {
        accessor.MultiTenantContext = await context.RequestServices.GetRequiredService<TenantResolver<TTenantInfo>>().ResolveAsync(context);
        await next(context);
    }
}
