// Stand-in for Finbuckle.MultiTenant (not served here), written from this project's callers.
namespace Finbuckle.MultiTenant.Internal;

/// <summary>
/// Tells the non-generic UseMultiTenant which tenant type AddMultiTenant registered.
/// </summary>
internal sealed record MultiTenantRegistration(Type TenantInfoType);
