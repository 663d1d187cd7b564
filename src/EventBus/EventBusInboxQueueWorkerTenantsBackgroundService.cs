/*
 * Runs the inbox queue worker once per tenant. The base class is built with the inbox queue id
 * taken from the RabbitMQ options. For each tenant scope, this subclass supplies the inbox store
 * to drain and can stop that tenant's start.
 */
using BuildingBlocks.CommonQueueStores;
using BuildingBlocks.EventBus.QueueStores;
using BuildingBlocks.MSEventBusRabbitMQ;
using BuildingBlocks.LordezoTenants.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace BuildingBlocks.EventBus;


internal class EventBusInboxQueueWorkerTenantsBackgroundService(
    IServiceScopeFactory serviceScopeFactory,
    ILogger<EventBusInboxQueueWorkerTenantsBackgroundService> logger,
    IOptions<RabbitMQOptions> rabbitMQOptions,
    IOptionsMonitor<CommonQueueWorkerSettings<EventBusInboxQueueWorkerTenantsBackgroundService>> options) : AbstractCommonQueueWorkerTenantsBackgroundService<EventBusInboxQueueWorkerTenantsBackgroundService>(serviceScopeFactory, logger, options, rabbitMQOptions.Value.GetInboxQueueId())
{
    /// <summary>
    /// Resolved from the given scope's provider, so with the scoped registration each scope gets
    /// its own store instance.
    /// </summary>
    protected override ICommonQueueStore GetCommonQueueStore(IServiceProvider sp)
    => sp.GetRequiredService<IEventBusInboxCommonQueueStore>();



    protected override Task TenantScopedStartAsync(AsyncServiceScope scope,
      ApplicationTenantInfo tenant,
      CancellationToken cancellationToken)
    {

        var qOpts = scope.ServiceProvider
               .GetRequiredService<IOptionsMonitor<EventBusQueueStoreOptions>>()
               .CurrentValue;

        // Read from the tenant scope on each start using the monitor's current value; when
        // disabled, the base start never runs and that tenant's worker does nothing.
        if (qOpts.IsDisabled)
            return Task.CompletedTask;


        return base.TenantScopedStartAsync(scope,
            tenant,
            cancellationToken);
    }


}
