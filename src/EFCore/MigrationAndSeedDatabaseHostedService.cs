/*
 * Runs migration followed by seeding of TContext for each tenant that the base tenants background
 * service hands to TenantScopedStartAsync, with MaxParallelism set to 10. The shared, apps-master
 * and throw-if-error switches come from ServiceDbOptions for this context, and a null option
 * counts as false.
 */
using BuildingBlocks.Core;
using BuildingBlocks.LordezoTenants.Models;
using BuildingBlocks.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BuildingBlocks.EFCore;

public partial class MigrationAndSeedDatabaseHostedService<TContext>(
    IServiceScopeFactory serviceScopeFactory,
    ILogger<MigrationAndSeedDatabaseHostedService<TContext>> logger,
    ServiceDbOptions<TContext> serviceDbOptions
) : AbstractTenantsBackgroundService(
    serviceScopeFactory,
    logger,
    serviceDbOptions.EnableShared.GetValueOrDefault(),
    serviceDbOptions.EnableAppsMaster.GetValueOrDefault(),
    throwIfError: serviceDbOptions.ThrowIfError.GetValueOrDefault()) where TContext : DbContext, IDbContext
{
    protected override int MaxParallelism => 10;

    protected override async Task InternalStartAsync(CancellationToken stoppingToken)
    {
        try
        {
            await base.InternalStartAsync(stoppingToken);
        }
        finally
        {
            // Signalling in finally releases whatever waits on StartupGate even when migration
            // throws, so a failed start does not leave those waiters blocked.
            StartupGate.SignalCompleted();
        }
    }

    protected override async Task TenantScopedStartAsync(
        AsyncServiceScope scope,
        ApplicationTenantInfo tenant,
        CancellationToken cancellationToken)
    {
        _logger.LogInformation("Starting database migration tenant id:{tenantId}", tenant.Id);
        // Uses the scope's provider, so each tenant's migration resolves its services from its own
        // scope.
        await Extensions.__MigrateThenSeedDataForSingleTenantAsync<TContext>(scope.ServiceProvider, tenant, null, cancellationToken);
        _logger.LogInformation("Database migration completed.");
    }
}
