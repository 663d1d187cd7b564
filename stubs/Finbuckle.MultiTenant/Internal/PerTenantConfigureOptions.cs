// Stand-in for Finbuckle.MultiTenant (not served here), written from this project's callers.
using Finbuckle.MultiTenant.Abstractions;

namespace Finbuckle.MultiTenant.Internal;

internal sealed record PerTenantConfigureOptions<TOptions, TTenantInfo>(string Name, Action<TOptions, TTenantInfo> Configure)
    where TOptions : class
    where TTenantInfo : class, ITenantInfo, new();
