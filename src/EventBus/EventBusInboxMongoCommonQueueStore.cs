using BuildingBlocks.CommonQueueStores;
using BuildingBlocks.CommonQueueStores.Payload;
using BuildingBlocks.EventBus.QueueStores;
using BuildingBlocks.MSEventBusRabbitMQ;
using BuildingBlocks.NoSql.Services;
using BuildingBlocks.Web;
using Humanizer;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;

namespace BuildingBlocks.EventBus;


/// <summary>
/// Mongo inbox store whose collection name is built per service instance, environment and tenant.
/// </summary>
public class EventBusInboxMongoCommonQueueStore : MongoCommonQueueStore, IEventBusInboxCommonQueueStore
{
    public EventBusInboxMongoCommonQueueStore(
        
        IServiceProvider sp,
        IOptions<ObroLixNoSqlSettings> options,
        IOptionsMonitor<RabbitMQOptions> rabbitMQOptions,
        IOptionsMonitor<EventBusQueueStoreOptions> eventBusQueueStoreOptions,
        ICurrentTenantAndUserProvider currentTenant,
        ILogger<MongoCommonQueueStore> logger,
        CommonQueuePayloadTypeRegistry typeRegistry,
        IWebHostEnvironment env, AppOptions appOptions) :
        base(sp,options
            , currentTenant, logger, typeRegistry, env, appOptions)
        {
            
            /**
             * in lordezo-service better use the default EventBusRabbitMQSettings.InboxQueueName
             * 
             * but in new serivces, if many servies, every one has its own queuen name v3_xx_web,v3_xx_worker
             * 
             * so if 1 service going to create an event its inbox mongodb will receive it aleardy
             * and so in case of EventBusQueueStoreOptions.UseIsolatedInboxStore then better to create an isolated queuename in mongodb
             */

            var sInstance = eventBusQueueStoreOptions.CurrentValue.UseIsolatedInboxStore
                ? rabbitMQOptions.CurrentValue.QueueName.Replace("v3_", "").Replace("lordezo-service-", "").Replace("app-garbedex-", "").Replace("app-cyvavo-", "").Underscore() + "_"
                : ""; 
                
            // Example: queue "v3_orders_web", isolated store on, environment "Production", tenant
            // "a-b" gives "ie_inbox_queue_orders_web_production_a_b". With isolation off the
            // instance part is empty. Hyphens in the tenant id become underscores.
            _colName = $"ie_inbox_queue_{sInstance}{(env.EnvironmentName.Underscore())}_{currentTenant.GetCurrentTenantId().Replace('-', '_')}";
            
        }
}
