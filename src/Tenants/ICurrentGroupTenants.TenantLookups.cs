using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.LordezoTenants.Models;

namespace BuildingBlocks.Tenants;

/// <summary>
/// Provides read-access to the tenants in the current request group and
/// scoped context (all tenants the user represents in this HTTP request).
/// </summary>
public partial interface ICurrentGroupTenants
{
    /// <summary>
    /// Tenant selected by the UI for this step level.
    /// Returns null when the data-shape operates group-wide (no sub-selection).
    /// </summary>
    Task<ApplicationTenantInfo?> GetSelectedTenantAsync(CancellationToken cancellationToken = default);

    /// <summary>Tenant that owns the template.</summary>
    Task<ApplicationTenantInfo?> GetGroupHeadTenantAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// All tenants visible to the current principal in this HTTP request,
    /// minus the SuperAdmin "group all" sentinel.
    /// </summary>
    Task<IEnumerable<ApplicationTenantInfo>> GetAllTenantsAsync(CommonGetAllReqDto? request = null, CancellationToken cancellationToken = default);

    /// <summary>Gets the tenant with the specified ID.</summary>
    Task<ApplicationTenantInfo?> GetTenantAsync(string tenantId, CancellationToken cancellationToken = default);
}
