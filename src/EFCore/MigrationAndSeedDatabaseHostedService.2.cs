using BuildingBlocks.Core;
using BuildingBlocks.LordezoTenants.Models;

namespace BuildingBlocks.EFCore;

public record ServiceDbOptions<TContext> : ServiceDbOptions where TContext : IDbContext
{
}
public class MigrationAndSeedDatabaseHostedService<TContext> : AbstractTenantsBackgroundService
    where TContext : DbContext, IDbContext
{

    /// <summary>
    /// Options that are left null count as false. The constructor passes fixed false and null
    /// values for the remaining base arguments.
    /// </summary>
    public MigrationAndSeedDatabaseHostedService(
        IServiceScopeFactory serviceScopeFactory,
        ILogger<MigrationAndSeedDatabaseHostedService<TContext>> logger,
        ServiceDbOptions<TContext> serviceDbOptions
    ) : base(
        serviceScopeFactory,
        logger,
        serviceDbOptions.EnableShared ?? false,
        serviceDbOptions.EnableAppsMaster ?? false,
        false,
        null,
        serviceDbOptions.ThrowIfError ?? false,
        null
    )
    {
    }

    /// <summary>
    /// Caps the number of tenants handled at the same time by the base background service.
    /// </summary>
    protected override int MaxParallelism => 10;
    /// <summary>
    /// Runs once for each tenant in its own scope, migrating first and then seeding that tenant's
    /// database.
    /// </summary>
    protected override async Task TenantScopedStartAsync(AsyncServiceScope scope, ApplicationTenantInfo tenant, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Starting database migration tenant id:{tenantId}", tenant.Id);
        await scope.ServiceProvider
            .MigrateThenSeedDataForSingleTenantAsync<TContext>(tenant, cancellationToken: cancellationToken);
        _logger.LogInformation("Database migration completed.");
    }
}
