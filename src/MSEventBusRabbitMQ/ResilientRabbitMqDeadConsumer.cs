/*
 * Background service that runs the consumer for the v3 dead-letter queue, registered only when the
 * options are version 3. Like the main consumer it serves only the single default shared tenant.
 * It starts consuming only when the common queue store check passes for the scope, then disposes
 * the consumer when consuming stops.
 */
using EllaTix.WebService;
using BuildingBlocks.CommonQueueStores;
using BuildingBlocks.Core;
using BuildingBlocks.EventBus.Abstractions;
using BuildingBlocks.LordezoTenants.Models;

namespace BuildingBlocks.MSEventBusRabbitMQ;

class ResilientRabbitMqDeadConsumer : AbstractTenantsBackgroundService
{
    public ResilientRabbitMqDeadConsumer(
        IServiceScopeFactory serviceScopeFactory,
        ILogger<ResilientRabbitMqDeadConsumer> logger
    )
        : base(
            serviceScopeFactory,
            logger,
            onlyFirstTime: true,
            enablePeriodicAccountDiscovery: true,
            handleEachTenantInSingleServiceScope: false,
            discoveryPeriodInterval: null,
            logExceptions: true,
            baseBackOffDelay: TimeSpan.FromSeconds(7)
        ) { }

    protected override Task<
        IEnumerable<ApplicationTenantInfo>
    > GetTenantsAsync(CancellationToken stoppingToken) =>
        Task.FromResult(
            new[] { ApplicationTenantInfo.CreateDefaultSharedInstance() }.AsEnumerable()
        );

    protected override int MaxParallelism { get; } = 3;

    protected override async Task TenantScopedStartAsync(
        AsyncServiceScope scope,
        ApplicationTenantInfo tenant,
        CancellationToken cancellationToken
    )
    {
        // When this check is false the method returns at once and nothing is consumed from the
        // dead queue.
        if (scope.ServiceProvider.IsCommonQueueStoreEnabled())
        {
            // The message text is the same as the main consumer's, so only the logger category
            // separates the two in the logs.
            _logger.LogInformation(
                "strating ResilientRabbitMqConsumer {tenant} ####################################################",
                tenant.Id
            );
            // IDeadEventBusConsumer exists only in v3 registrations, built with the ".dead"
            // options, so this queue is the main queue's name plus ".dead".
            var consumer = scope.ServiceProvider.GetRequiredService<IDeadEventBusConsumer>();
            try
            {
                await consumer.StartDeadConsumingAsync(cancellationToken);
            }
            finally
            {
                // Disposal in finally releases the dead consumer even when consuming throws or is
                // cancelled.
                if (consumer is not null)
                    await consumer.DisposeAsync();
            }
        }
    }
}
