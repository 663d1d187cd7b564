/*
 * Resolves tenants relative to the caller's tenant: it lists the tenants that share the current
 * tenant's group, picks the group head, and turns a requested or header-selected id into tenant
 * info only when that tenant is in the same group. The tenants service and the current-tenant
 * provider are pulled from the service provider lazily, on first use. GetSelectedTenantAsync only
 * chooses a candidate id, and GetTenantAsync does the group check.
 */
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.EFCore;
using BuildingBlocks.EFCore.EFQuery;
using BuildingBlocks.Exceptions;
using BuildingBlocks.LordezoTenants;
using BuildingBlocks.LordezoTenants.Models;
using BuildingBlocks.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Serilog;

namespace BuildingBlocks.Tenants {
    public class DefaultCurrentGroupTenants(IServiceProvider sp) : ICurrentGroupTenants {
        protected readonly IServiceProvider _sp = sp;

        protected Lazy<ILordezoTenantsService> _tenantsService = new Lazy<ILordezoTenantsService>(() => sp.GetRequiredService<ILordezoTenantsService>());

        protected Lazy<ICurrentTenantAndUserProvider> _currentTenant = new Lazy<ICurrentTenantAndUserProvider>(() => sp.GetRequiredService<ICurrentTenantAndUserProvider>());

        public virtual string GetCurrentGroupId() => _currentTenant.Value.GetCurrentTenantGroupId();

        public virtual async Task<IEnumerable<ApplicationTenantInfo>> GetAllTenantsAsync(CommonGetAllReqDto request = null, CancellationToken cancellationToken = default) {
            request = request ?? new();
            var tenants = await _tenantsService.Value.GetAllAsync();
            // First throws when the current tenant id is not in the returned list, so the call
            // fails instead of yielding an empty group.
            var currentTenant = tenants.First(f => f.Id == _currentTenant.Value.GetCurrentTenantId());

            // Group membership is tested before the request's merged filters are applied, so the
            // filters can only narrow the group.
            return (tenants ?? Array.Empty<ApplicationTenantInfo>()).AsQueryable()
                .Where(t => currentTenant.IsInGroup(t)).ApplyFilters(FilterV1ToV3Extensions.GetMergedFiltersV1NV3ToV3(request)).ToList();
        }

        public async Task<ApplicationTenantInfo> GetGroupHeadTenantAsync(CancellationToken cancellationToken = default) {
            var currentInGroupTenants = await GetAllTenantsAsync(null, cancellationToken);
            // A lone tenant is returned even if it is not flagged as head; otherwise First throws
            // when no tenant is flagged, including when the group is empty.
            if (currentInGroupTenants.Count() == 1) {
                return currentInGroupTenants.First();
            } else {
                return currentInGroupTenants.First(t => t.IsTenantGroupHead);
            }
        }

        public virtual async Task<ApplicationTenantInfo> GetSelectedTenantAsync(CancellationToken cancellationToken = default) {
            var request = new CommonActionByIdReqDto() { Id = _currentTenant.Value.GetCurrentTenantId() };
            StringValues value = default;
            // A missing accessor, context or header leaves hasHeader null or false, and
            // GetValueOrDefault treats both as no header.
            var hasHeader = _sp.GetService<IHttpContextAccessor>()?.HttpContext?.Request?.Headers?.TryGetValue("X-Group-Tenants", out value);

            if (hasHeader.GetValueOrDefault()) {
                // Takes the first non-blank header value and then its first non-blank
                // comma-separated part, e.g. " ,t2,t3" gives "t2"; parts are not trimmed.
                var tenantFromHeader = value.FirstOrDefault(f => !string.IsNullOrWhiteSpace(f))?.Split(",").FirstOrDefault(f => !string.IsNullOrWhiteSpace(f));
                if (!string.IsNullOrWhiteSpace(tenantFromHeader) && tenantFromHeader != request.Id) {
                    request.Id = tenantFromHeader;
                }
            }
            // GetTenantAsync throws CustomForbiddenException when the chosen tenant is outside the
            // current group.
            return await GetTenantAsync(request.Id, default);
        }

        public virtual async Task<ApplicationTenantInfo> GetTenantAsync(string tenantId, CancellationToken cancellationToken = default) {
            // The provider's tenant info is preferred; the tenants service is queried only when
            // that is null.
            var currentTenant = _currentTenant.Value.GetCurrentApplicationTenantInfo()
                ?? await _tenantsService.Value.TryGetAsync(_currentTenant.Value.GetCurrentTenantId());

            // Ids compare with case-sensitive string equality; a match skips the lookup and the
            // group check.
            if (currentTenant.Id == tenantId) {
                return currentTenant;
            }

            var targetTenant = await _tenantsService.Value.TryGetAsync(tenantId);

            if (currentTenant.IsInGroup(targetTenant)) {
                return targetTenant;
            }

            throw new CustomForbiddenException("tenant not in the same group");
        }
    }
}
