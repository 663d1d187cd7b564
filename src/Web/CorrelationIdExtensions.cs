using BuildingBlocks.UtilsExtensions;
using Microsoft.Extensions.DependencyInjection;

namespace BuildingBlocks.Web;

public static class CorrelationIdExtensions
{
    /// <summary>
    /// The correlation id the current scope carries (a tenant scope's own, else the request's);
    /// empty when there is none.
    /// </summary>
    public static string GetCorrelationId(this IServiceProvider sp)
        => sp.GetRequiredService<ICurrentTenantAndUserProvider>().GetSharedScopeItems().Get("CorrelationId")?.ToString()
           ?? string.Empty;
}
