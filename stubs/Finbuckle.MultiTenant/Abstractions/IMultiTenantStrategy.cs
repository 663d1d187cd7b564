// Stand-in for Finbuckle.MultiTenant (not served here), written from this project's callers.
using Microsoft.AspNetCore.Http;

namespace Finbuckle.MultiTenant.Abstractions;

/// <summary>
/// Finds the identifier of a request's tenant; null when the request names none.
/// </summary>
public interface IMultiTenantStrategy
{
    Task<string?> GetIdentifierAsync(HttpContext context);
}
