using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.LordezoTenants.Models;

namespace BuildingBlocks.Tenants;

/// <summary>
/// Resolves the current tenant group and the tenants that belong to it.
/// </summary>
public interface ICurrentGroupTenants
{
    string GetCurrentGroupId();

    Task<ApplicationTenantInfo> GetSelectedTenantAsync(CancellationToken cancellationToken = default);
    Task<ApplicationTenantInfo> GetGroupHeadTenantAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The request is optional and may be null.
    /// </summary>
    Task<IEnumerable<ApplicationTenantInfo>> GetAllTenantsAsync(
        CommonGetAllReqDto? request = null,
        CancellationToken cancellationToken = default);

    Task<ApplicationTenantInfo> GetTenantAsync(string tenantId, CancellationToken cancellationToken = default);
}
