/*
 * Supplies the base tenant service with a loader that reads all tenants from the registered
 * multi-tenant store and returns rebuilt copies. The override exposes GetAllTenantAsync as
 * DelegateGetAll. That method awaits the store's GetAllAsync and projects each record through Map.
 * Map passes the scheme, connection string and OpenID Connect values through
 * ReplaceTenantPropValue, using the shared _appOptions and the tenant's own Identifier and Id.
 */
using BuildingBlocks.Extensions;
using BuildingBlocks.LordezoTenants.Models;
using Finbuckle.MultiTenant;
using Finbuckle.MultiTenant.Abstractions;
using EllaTix.Common.Protos.Tenants;
using Mapster;
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BuildingBlocks.LordezoTenants
{
    internal class LordezoTenantsServiceEfStore(ILogger<LordezoTenantsServiceGrpcStore> logger, IServiceProvider serviceProvider) : LordezoTenantsService(logger, serviceProvider)
    {
        /// <summary>
        /// This is resolved from the service provider on every access rather than cached, so each
        /// load asks the container for the store again.
        /// </summary>
        private IMultiTenantStore<ApplicationTenantInfo> _context => _sp.GetRequiredService<IMultiTenantStore<ApplicationTenantInfo>>();

        protected override DelegateGetAllTenant DelegateGetAll => GetAllTenantAsync;

        private async Task<IEnumerable<ApplicationTenantInfo>> GetAllTenantAsync(CancellationToken cancellationToken = default)
        {
            // Select is lazy, so Map runs and _appOptions is read only when the caller enumerates
            // the result, and again on each enumeration.
            return (await _context.GetAllAsync()).Select(f=> Map(f));
        }

        private ApplicationTenantInfo Map(ApplicationTenantInfo f)
        {
            // Null-conditional calls leave absent values null instead of substituting them, and
            // the remaining fields are copied across unchanged.
            ApplicationTenantInfo data= new ApplicationTenantInfo
            {
                Id = f.Id,
                ChallengeScheme = f.ChallengeScheme?.ReplaceTenantPropValue(_appOptions,f.Identifier,f.Id),
                ConnectionString= f.ConnectionString?.ReplaceTenantPropValue(_appOptions, f.Identifier, f.Id),
                Identifier= f.Identifier,
                Name= f.Name,
                OpenIdConnectAuthority = f.OpenIdConnectAuthority?.ReplaceTenantPropValue(_appOptions, f.Identifier, f.Id),
                OpenIdConnectClientId= f.OpenIdConnectClientId?.ReplaceTenantPropValue(_appOptions, f.Identifier, f.Id),
                OpenIdConnectClientSecret= f.OpenIdConnectClientSecret?.ReplaceTenantPropValue(_appOptions, f.Identifier, f.Id),
                CreatedAt=f.CreatedAt,
                CreatedBy=f.CreatedBy,
                LastModified=f.LastModified,
                LastModifiedBy=f.LastModifiedBy,
                Frozen=f.Frozen,
                Logo=f.Logo,
                IsAppMasterTenant=f.IsAppMasterTenant,
                CustomFields=f.CustomFields,
            };
            return data;
        }
    }
}
