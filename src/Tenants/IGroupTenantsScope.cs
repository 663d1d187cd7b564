using Microsoft.Extensions.DependencyInjection;

namespace BuildingBlocks.Tenants;

/// <summary>
/// Holds per-tenant service scopes; owners must dispose it to release them.
/// </summary>
public partial interface IGroupTenantsScope : IAsyncDisposable
{
}
