/*
 * Registers the event bus inbox queue store and its worker in dependency injection. One scoped
 * store instance is exposed under its own interface and, through forwarding factories, as the
 * typed queue store and the index-ensuring contract. A hosted worker drains it per tenant, a
 * transient processor handles its items, and the integration event payload type is added to the
 * payload type registry so stored items can be mapped back to their type.
 */
using BuildingBlocks.CommonQueueStoreIntegration.AddonWorkers;
using BuildingBlocks.CommonQueueStores;
using BuildingBlocks.CommonQueueStores.Payload;
using BuildingBlocks.EventBus.QueueStores;
using BuildingBlocks.MSEventBusRabbitMQ;
using BuildingBlocks.NoSql;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System.Threading.Tasks;

namespace BuildingBlocks.EventBus;

internal static class QueueStoresExtensions
{
    internal const string INBOX_INTEGRATION_EVENTS_QUEUE_ID = "bb-ie-inbox";

    internal static IServiceCollection AddCustomEventBusQueueStores(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        /**
         * Bind Settings
         * -- its ok to call configuration.GetValue many time, no problems
         *   https://stackoverflow.com/a/49951603/1519919
         *   https://www.reddit.com/r/dotnet/comments/rel2ue/getting_configuration_from_iconfiguration_in_c_node/hobk3ga/
         */

        var eventBusQueueStoreOptions = configuration
            .GetValue("EventBusQueueStoreOptions",
            new EventBusQueueStoreOptions());

        services.Configure<EventBusQueueStoreOptions>(op =>
        {
        });


        // Binds the EventBusQueueStoreOptions section, which the store constructor and the worker
        // read for UseIsolatedInboxStore and IsDisabled.
        services.Configure<EventBusQueueStoreOptions>(configuration.GetSection("EventBusQueueStoreOptions"));


        // add jit + tenant : IEventBusInboxCommonQueueStore & ICommonQueueStore & IHasDbEnsureIndexes
        services.AddScoped<IEventBusInboxCommonQueueStore, EventBusInboxMongoCommonQueueStore>();


        // Forwards to the scoped inbox store, so within one scope this interface and the next one
        // resolve the same instance rather than a second store.
        services.AddScoped<ICommonQueueStore<IntegrationEventQueueItemPayloadEnvelope>>(sp =>
        {
            return sp.GetRequiredService<IEventBusInboxCommonQueueStore>();

        });

        services.AddScoped<IHasNoSqlEnsureIndexes>(sp =>
        {
            return sp.GetRequiredService<IEventBusInboxCommonQueueStore>();

        });


        /**
         * worker to catch up with inbox/outbox queue-store
         */
        services.AddHostedQueueWorkerService<EventBusInboxQueueWorkerTenantsBackgroundService>(configuration, "EventBusInboxWorkerSettings");


        // register a single service to process its type only e.g. IntegrationEventQueueItemProcessor
        services.AddTransient<ICommonQueueItemProcessor, IntegrationEventQueueItemProcessor>();


        // TryAdd leaves any existing entry for this name untouched, so running this registration
        // twice does not throw.
        CommonQueuePayloadTypeRegistry._typeMap.TryAdd(IntegrationEventQueueItemPayloadEnvelope.PAYLOAD_TYPE_NAME, typeof(IntegrationEventQueueItemPayloadEnvelope));


        return services;
    }

    public static async Task UseCustomEventBusQueueStoresAsync(
        this IApplicationBuilder app,
        bool ensureIndexes = false)
    {

        await Task.CompletedTask;

    }


}
