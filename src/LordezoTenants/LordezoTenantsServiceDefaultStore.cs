/*
 * Serves tenants by wrapping another tenant store registered in dependency injection. Each lookup
 * opens its own service scope, resolves the host's store there and disposes it afterwards. Lookups
 * try the base service first, then the host store by identifier and then by id. Results are
 * remapped into new instances with tenant values substituted into their templated settings before
 * they are cached or returned.
 */
using Finbuckle.MultiTenant.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using BuildingBlocks.LordezoTenants.Models;
using Microsoft.Extensions.Logging;

namespace BuildingBlocks.LordezoTenants;

public class LordezoTenantsServiceDefaultStore : LordezoTenantsService 
{
    public LordezoTenantsServiceDefaultStore(ILogger<LordezoTenantsServiceDefaultStore> logger, IServiceScopeFactory scopeFactory) : base(logger, scopeFactory)
    {
    }

    /// <summary>
    /// Supplies the base service with the loader that reads every tenant from the host store.
    /// </summary>
    protected override DelegateGetAllTenant DelegateGetAll => GetAllTenantAsync;

    private async Task<IEnumerable<ApplicationTenantInfo>> GetAllTenantAsync(CancellationToken cancellationToken = default)
    {
        // Scoped stores are only used inside this call and are released when the scope is
        // disposed.
        using var scope = _scopeFactory.CreateScope();
        var db = HostStore(scope);
        var data = await db.GetAllAsync();
        return data.Select(Map);
    }

    /// <summary>
    /// The host's store: the last one registered that is not this catalogue itself.
    /// </summary>
    private IMultiTenantStore<ApplicationTenantInfo> HostStore(IServiceScope scope)
        => scope.ServiceProvider.GetServices<IMultiTenantStore<ApplicationTenantInfo>>().Last(s => s != this);

    /// <summary>
    /// Adds nothing to the base result.
    /// </summary>
    public override async Task<IEnumerable<ApplicationTenantInfo>> GetAllAsync()
    {
        return await base.GetAllAsync();
    }




    public override async Task<ApplicationTenantInfo> TryGetByIdentifierAsync(string identifier)
    {
        // A non-null result from the base service returns early, so the host store is only queried
        // on a miss.
        var inMemory = await base.TryGetByIdentifierAsync(identifier);
        if (inMemory != null)
        {
            return inMemory;
        }

        using var scope = _scopeFactory.CreateScope();
        var db = HostStore(scope);

        var tenant = await db.TryGetByIdentifierAsync(identifier); 

        if (tenant is null)
        {
            // Falls back to treating the argument as a tenant id, so "acme" is tried first as an
            // identifier and then as an id.
            tenant = await db.TryGetAsync(identifier);
        }
        if (tenant is null)
        {
            return null;
        }
        var mapped = Map(tenant);
        if (mapped != null)
        {
            // The mapped copy is cached, not the host store's instance.
            AddToCache(mapped);
        }
        return mapped;
    }
    public override Task<ApplicationTenantInfo> TryGetAsync(string id)
    {
        // Ids go through the same identifier-then-id search.
        return TryGetByIdentifierAsync(id);

    }

    private ApplicationTenantInfo Map(ApplicationTenantInfo f)
    {
        string group = null;
        // The optional "Group" custom field is passed into each template substitution, and is null
        // when absent.
        if (f.CustomFields is not null && f.CustomFields.TryGetValue("Group", out var g))
        {
            group = g;
        }

        return new ApplicationTenantInfo
        {
            Id = f.Id,
            Identifier = f.Identifier,
            Name = f.Name,
            ChallengeScheme = f.ChallengeScheme?.ReplaceTenantPropValue(_appOptions, f.Identifier, f.Id, group),
            ConnectionString = f.ConnectionString?.ReplaceTenantPropValue(_appOptions, f.Identifier, f.Id, group),
            OpenIdConnectAuthority = f.OpenIdConnectAuthority?.ReplaceTenantPropValue(_appOptions, f.Identifier, f.Id, group),
            OpenIdConnectClientId = f.OpenIdConnectClientId?.ReplaceTenantPropValue(_appOptions, f.Identifier, f.Id, group),
            OpenIdConnectClientSecret = f.OpenIdConnectClientSecret?.ReplaceTenantPropValue(_appOptions, f.Identifier, f.Id, group),
            CreatedAt = f.CreatedAt,
            CreatedBy = f.CreatedBy,
            LastModified = f.LastModified,
            LastModifiedBy = f.LastModifiedBy,
            Frozen = f.Frozen,
            Logo = f.Logo,
            IsAppMasterTenant = f.IsAppMasterTenant,
            CustomFields = f.CustomFields ?? new(),
            SecretFields = f.SecretFields ?? new(),
            TenantId = f.Id,
            IsTenantGroupHead = f.IsTenantGroupHead,
        };
    }
}
