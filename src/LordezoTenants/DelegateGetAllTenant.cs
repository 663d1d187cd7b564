/*
 * Delegate type that asynchronously fetches all application tenants, with optional cancellation.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BuildingBlocks.LordezoTenants
{
    public delegate Task<IEnumerable<Models.ApplicationTenantInfo>> DelegateGetAllTenant(CancellationToken cancellation = default);
}
