// Stand-in for Finbuckle.MultiTenant (not served here), written from this project's callers.
namespace Finbuckle.MultiTenant.Abstractions;

/// <summary>
/// A tenant: per-tenant options are keyed by Id, stores look tenants up by Identifier.
/// </summary>
public interface ITenantInfo
{
    string? Id { get; set; }
    string? Identifier { get; set; }
}
