/*
 * Background service that runs the main event bus consumer. Its tenant list is always the single
 * default shared tenant, so there is one consumer. For that tenant it resolves IEventBusConsumer
 * from the given scope, awaits StartConsumingAsync, and disposes the consumer afterwards.
 */
using EllaTix.WebService;
using BuildingBlocks.Core;
using BuildingBlocks.EventBus.Abstractions;
using BuildingBlocks.LordezoTenants.Models;

namespace BuildingBlocks.MSEventBusRabbitMQ;

class ResilientRabbitMqConsumer : AbstractTenantsBackgroundService
{
    public ResilientRabbitMqConsumer(
        IServiceScopeFactory serviceScopeFactory,
        ILogger<ResilientRabbitMqConsumer> logger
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

    /// <summary>
    /// One fixed tenant means the parallelism of 3 never has more than one tenant to run.
    /// </summary>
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
        _logger.LogInformation(
            "strating ResilientRabbitMqConsumer {tenant} ####################################################",
            tenant.Id
        );
        var consumer = scope.ServiceProvider.GetRequiredService<IEventBusConsumer>();
        try
        {
            // Control stays here for as long as StartConsumingAsync runs, until it ends, throws or
            // is cancelled.
            await consumer.StartConsumingAsync(cancellationToken);
        }
        finally
        {
            // The finally block disposes the consumer whether consuming completes, throws or is
            // cancelled.
            if (consumer is not null)
                await consumer.DisposeAsync();
        }
    }
}
