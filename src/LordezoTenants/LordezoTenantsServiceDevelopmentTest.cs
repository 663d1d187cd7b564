/*
 * Builds a tenant service whose tenants come from a list handed to its constructor, with no store
 * lookup here.
 */
using BuildingBlocks.Extensions;
using BuildingBlocks.LordezoTenants.Models;
using EllaTix.Common.Protos.Tenants;
using Mapster;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;

namespace BuildingBlocks.LordezoTenants
{
    /// <summary>
    /// use for testing purpos Only Not Register into service
    /// </summary>
    internal class LordezoTenantsServiceDevelopmentTest : LordezoTenantsService
    {
        public LordezoTenantsServiceDevelopmentTest(ILogger<LordezoTenantsServiceDevelopmentTest> logger, IServiceProvider serviceProvider, List<ApplicationTenantInfo> tenants) : base(logger, serviceProvider)
        {
            // Copies the list into a new ConcurrentBag, so later edits to the caller's list are
            // not seen; a null list throws.
            Tenants = new ConcurrentBag<ApplicationTenantInfo>(tenants);
        }
    }
}
