/*
 * Publishes and subscribes to typed messages on Redis channels. Every public overload funnels into
 * two private helpers: one serializes the message with an explicit type and publishes it to a
 * literal channel, and the other registers a callback that deserializes each payload to T and
 * calls the handler with the channel name. Envelope subscriptions build on the generic
 * subscription and open a fresh async DI scope for each message.
 */
using System.Text.Json;
using BuildingBlocks.Abstractions.Caching;
using BuildingBlocks.Core.Event;
using BuildingBlocks.EventBus;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using StackExchange.Redis;

namespace BuildingBlocks.Caching;

/// <summary>
/// Redis channels through StackExchange.Redis. Messages travel as System.Text.Json; the default
/// channel of a message type is its type name. Envelope subscriptions hand each envelope, with the
/// channel name as event name, to the IMessageEnvelopeProcessor the host registers.
/// </summary>
public class RedisPubSubService(IConnectionMultiplexer redis, IServiceScopeFactory scopeFactory, ILogger<RedisPubSubService> logger)
    : IRedisPubSubService
{
    public Task PublishAsync<T>(string channelName, T message) => PublishAsync(channelName, message, typeof(T));

    /// <summary>
    /// Type.Name leaves out the namespace, so two types with the same short name share one default
    /// channel.
    /// </summary>
    public Task PublishAsync<T>(T message) => PublishAsync(typeof(T).Name, message);

    public Task PublishMessageEnvelopeAsync<T>(string channelName, MessageEnvelope<T> message)
        where T : class, IIntegrationEvent => PublishAsync(channelName, message);

    public Task PublishMessageEnvelopeAsync(string channelName, MessageEnvelope message, Type messageType)
        => PublishAsync(channelName, message, messageType);

    public Task SubscribeAsync<T>(string channelName, Func<string, T, Task> handler)
        => SubscribeAsync(RedisChannel.Literal(channelName), handler);

    public Task SubscribeAsync<T>(Func<string, T, Task> handler) => SubscribeAsync(typeof(T).Name, handler);

    /// <summary>
    /// The pattern "*" matches every channel, so the handler sees all traffic and gets the real
    /// channel name as its first argument.
    /// </summary>
    public Task SubscribeWithChannelAsync<T>(Func<string, T, Task> handler) => SubscribeAsync(RedisChannel.Pattern("*"), handler);

    public Task SubscribeMessageEnvelopeAsync<T>(string channelName)
        where T : class, IIntegrationEvent
        => SubscribeAsync<MessageEnvelope<T>>(channelName, async (channel, envelope) =>
        {
            // A new scope for each message keeps one message's scoped services apart from the
            // next, and await using disposes it after processing.
            await using var scope = scopeFactory.CreateAsyncScope();
            await scope.ServiceProvider.GetRequiredService<IMessageEnvelopeProcessor>()
                .ScopedProcessMessageEnvelopeAsync(scope, channel, envelope);
        });

    private Task PublishAsync(string channelName, object? message, Type messageType)
        => redis.GetSubscriber().PublishAsync(RedisChannel.Literal(channelName), JsonSerializer.Serialize(message, messageType));

    private Task SubscribeAsync<T>(RedisChannel channel, Func<string, T, Task> handler)
        => redis.GetSubscriber().SubscribeAsync(channel, async (from, value) =>
        {
            // The callback returns nothing to Redis, so a failing handler is only logged.
            try
            {
                // Deserialization runs inside the try, so malformed JSON is logged in the same way
                // as a failing handler.
                await handler(from.ToString(), JsonSerializer.Deserialize<T>(value.ToString())!);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Handling a message from channel {Channel} failed", from.ToString());
            }
        });
}
