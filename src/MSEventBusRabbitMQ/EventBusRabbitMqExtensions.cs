/*
 * Registers the RabbitMQ event bus in dependency injection from configuration keys. It builds one
 * options object and shares it as a singleton and through IOptions. One scoped service instance
 * backs the publisher, consumer and subscription interfaces, and a hosted service runs the
 * consumer. When the options resolve to version 3, a second service built from the dead-queue
 * options is registered with its own hosted consumer.
 */
using EllaTix.WebService;
using BuildingBlocks.Core;
using BuildingBlocks.EventBus;
using BuildingBlocks.EventBus.Abstractions;
using BuildingBlocks.HttpClientInternalService;
using BuildingBlocks.UtilsExtensions;
using BuildingBlocks.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Reflection;

namespace BuildingBlocks.MSEventBusRabbitMQ;

static class EventBusRabbitMqExtensions
{
    internal const string V3_BROKER_NAME = "eventbus_v3";
    internal const string V2_BROKER_NAME = "lordezo_event_bus2";

    internal static void AddRabbitEventBusMq(
        this IServiceCollection services,
        IConfiguration configuration,
        Assembly[] assemblies
    )
    {
        // Defaults select the v3 exchange; settings below override only when their key is present
        // and non-empty.
        var options = new RabbitMQOptions()
        {
            BrokerName = EventBusRabbitMqExtensions.V3_BROKER_NAME,
            ExchangeType = "topic",
            UseAutomaticRecovery = true
        };

        if (!string.IsNullOrEmpty(configuration["EventBusConnection"]))
        {
            var eventBusConnection = configuration["EventBusConnection"]!;
            // With a colon the text before the first colon is the host and the text after the last
            // is the port, so "rabbit:5673" gives host "rabbit" and port 5673; int.Parse throws
            // when the port is not a number.
            if (eventBusConnection.Contains(':'))
            {
                options.HostName = eventBusConnection.Split(':').First();
                options.Port = int.Parse(eventBusConnection.Split(':').Last());
            }
            else
                options.HostName = eventBusConnection;
        }

        if (!string.IsNullOrEmpty(configuration["EventBusUserName"]))
        {
            options.UserName = configuration["EventBusUserName"]!;
        }

        if (!string.IsNullOrEmpty(configuration["EventBusPassword"]))
        {
            options.Password = configuration["EventBusPassword"]!;
        }

        if (!string.IsNullOrEmpty(configuration["EventBusConnectionVirtualHost"]))
        {
            options.VirtualHost = configuration["EventBusConnectionVirtualHost"]!;
            // This virtual host is the only case that switches to the v2 exchange, which makes
            // IsVersion3 false for everything below.
            if (options.VirtualHost == "app-helpdesk")
            {
                options.BrokerName = EventBusRabbitMqExtensions.V2_BROKER_NAME;
            }
        }
        configuration["SubscriptionClientName"].NotBeEmptyOrNull();
        if (!string.IsNullOrEmpty(configuration["SubscriptionClientName"]))
        {
            // QueueName is still unset here, so IsDeadQueue is false and the version depends only
            // on BrokerName; "orders" becomes "v3_orders" on v3.
            if (options.IsVersion3)
            {
                options.QueueName = "v3_" + configuration["SubscriptionClientName"];
            }
            else
            {
                options.QueueName = configuration["SubscriptionClientName"]!;
            }
        }

        if (!string.IsNullOrEmpty(configuration["EventBusRetryCount"]))
        {
            options.RetryCount = int.Parse(configuration["EventBusRetryCount"]!);
        }

        options.ExchangeArguments = new Dictionary<string, object?>();

        // Built after QueueName so the dead-letter routing key uses it, e.g. exchange
        // "eventbus_v3.dlx" and key "v3_orders.dead". A v3 queue is a quorum queue, and after 3
        // deliveries its message is dead-lettered.
        options.QueueArguments = options.IsVersion3
            ? new Dictionary<string, object?>
            {
                ["x-queue-type"] = "quorum",
                ["x-delivery-limit"] = 3,
                ["x-dead-letter-exchange"] = $"{options.BrokerName}.dlx",
                ["x-dead-letter-routing-key"] = options.QueueName + ".dead"
            }
            : new Dictionary<string, object?>();

        // The same instance is registered directly and copied into IOptions<RabbitMQOptions>
        // through Update, so both views hold equal values; TryAdd keeps any RabbitMQOptions
        // registered earlier.
        services.TryAddSingleton((x) => options);
        services.Configure<RabbitMQOptions>(o =>
        {
            o.Update(options);
        });
        services.AddScoped<DefaultEventBusRabbitMqService>();
        // Publisher, consumer and subscription interfaces resolve to the one scoped instance, so
        // within a scope they share its state.
        services.AddScoped<IEventBusPublisher>(sp =>
            sp.GetRequiredService<DefaultEventBusRabbitMqService>()
        );
        services.AddScoped<IEventBusConsumer>(sp =>
            sp.GetRequiredService<DefaultEventBusRabbitMqService>()
        );

        services.AddSingleton<IMessageEnvelopeProcessor, MessageEnvelopeProcessor>();
        services.AddScoped<IEventBusSubscriptionsService>(sp =>
            sp.GetRequiredService<DefaultEventBusRabbitMqService>()
        );

        services.AddHostedService<ResilientRabbitMqConsumer>();

        if (options.IsVersion3)
        {
            // Built by hand because the container's RabbitMQOptions is the main queue's;
            // GetDeadOptions gives the ".dead" queue.
            services.AddScoped<IDeadEventBusConsumer>(sp =>
                new DefaultEventBusRabbitMqService(
                    sp.GetRequiredService<ILogger<DefaultEventBusRabbitMqService>>(),
                    sp,
                    options.GetDeadOptions(),
                    sp.GetRequiredService<IOptionsMonitor<AppOptions>>()
                )
            );

            services.AddHostedService<ResilientRabbitMqDeadConsumer>();
        }
    }

    internal static void AddRabbitEventBusMqDead(
        this IServiceCollection services,
        IConfiguration configuration,
        Assembly[] assemblies
    ) { }
}
