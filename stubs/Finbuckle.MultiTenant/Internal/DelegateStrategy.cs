// Stand-in for Finbuckle.MultiTenant (not served here), written from this project's callers.
using Finbuckle.MultiTenant.Abstractions;
using Microsoft.AspNetCore.Http;

namespace Finbuckle.MultiTenant.Internal;

internal sealed class DelegateStrategy(Func<HttpContext, Task<string?>> getIdentifier) : IMultiTenantStrategy
{
    public Task<string?> GetIdentifierAsync(HttpContext context) => getIdentifier(context);
}
