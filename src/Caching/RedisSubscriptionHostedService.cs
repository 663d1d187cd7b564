/*
 * Subscribes a Redis pub/sub service to each registered event type that implements
 * IRedisIntegrationEvent once the host has started. After a fixed startup delay it resolves
 * IRedisPubSubService from a new scope and filters the shared event-type map. It then calls the
 * static generic helper once per type through reflection, so a runtime Type can serve as the
 * generic argument. Afterwards the task waits until shutdown, and any exception is logged and ends
 * the service.
 */
using BuildingBlocks.Abstractions.Caching;
using BuildingBlocks.EventBus;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BuildingBlocks.Caching;

internal class RedisSubscriptionHostedService(ILogger<RedisSubscriptionHostedService> logger, IServiceScopeFactory serviceScopeFactory) : BackgroundService
{
    private readonly ILogger<RedisSubscriptionHostedService> _logger = logger;
    private readonly IServiceScopeFactory _serviceScopeFactory = serviceScopeFactory;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Delay to allow the application to finish starting up and register subscriptions
            await Task.Delay(TimeSpan.FromSeconds(10));

            // The scope is disposed only when ExecuteAsync returns, so the resolved service stays
            // alive while the task waits below until shutdown.
            using var scope = _serviceScopeFactory.CreateScope();
            var _pubSub = scope.ServiceProvider.GetService<IRedisPubSubService>();

            if (_pubSub is null)
            {
                _logger.LogWarning("IRedisPubSubService is not registered in the service provider.");
                return;
            }

            // Each entry pairs an event name (Key), which is passed on as the subscription's event
            // name, with its event Type (Value).
            var eventTypes = InMemoryEventBusSubscriptionsManager._eventTypes
                .Where(f => f.Value.IsAssignableTo(typeof(Core.Event.IRedisIntegrationEvent)))
                .ToList();

            if (eventTypes.Count > 0)
            {
                var subscribeMethod = typeof(RedisSubscriptionHostedService).GetMethod(nameof(SubscribeMessageEnvelopeAsync));
                foreach (var item in eventTypes)
                {
                    // Invoke passes null as the target because the helper is static; if a type
                    // does not meet the helper's constraints, MakeGenericMethod throws, the catch
                    // below logs it, and the remaining types are not subscribed.
                    await (Task?)subscribeMethod?.MakeGenericMethod(item.Value).Invoke(null, [_pubSub, item.Key])!;
                }

                // Keep the background service running until the application is stopped
                await Task.Delay(Timeout.Infinite, stoppingToken);
            }
        }
        catch (Exception exc)
        {
            _logger.LogError(exc, "RedisSubscriptionHostedService has errors.");
        }
    }

    public static Task SubscribeMessageEnvelopeAsync<T>(IRedisPubSubService _pubSub, string eventName)
       where T : class, Core.Event.IIntegrationEvent, Core.Event.IRedisIntegrationEvent
    {
        return _pubSub.SubscribeMessageEnvelopeAsync<T>(eventName);
    }
}
