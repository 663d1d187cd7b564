using System;
using System.Threading.Tasks;

namespace BuildingBlocks.Abstractions.Caching;

/// <summary>
/// Publish and subscribe over Redis channels. The overloads without a channel name use a default
/// channel. Handlers take a string and the deserialized message; in SubscribeWithChannelAsync that
/// string is the channel name. The envelope overloads accept only reference-type integration
/// events. The non-generic publish takes the payload's CLR type explicitly because no generic
/// parameter carries it. No method takes a cancellation token, and SubscribeMessageEnvelopeAsync
/// takes no handler.
/// </summary>
public interface IRedisPubSubService
{
    /// <summary>
    /// Publish a message to a Redis channel
    /// </summary>
    /// <param name="channelName">The channel name to publish to</param>
    /// <param name="message">The message object to publish</param>
    Task PublishAsync<T>(string channelName, T message);

    /// <summary>
    /// Publish a message to the default channel
    /// </summary>
    /// <param name="message">The message object to publish</param>
    Task PublishAsync<T>(T message);
    
    /// <summary>
    /// Publish a message envelope to a Redis channel.
    /// </summary>
    /// <param name="channelName">The channel name to publish to</param>
    /// <param name="message">The message envelope to publish</param>
    /// <returns>Task representing the asynchronous operation</returns>
    Task PublishMessageEnvelopeAsync<T>(string channelName, Core.Event.MessageEnvelope<T> message)
        where T : class, Core.Event.IIntegrationEvent;

    /// <summary>
    /// Publish a message envelope to a Redis channel with a non-generic payload type.
    /// </summary>
    /// <param name="channelName">The channel name to publish to</param>
    /// <param name="message">The message envelope to publish</param>
    /// <param name="messageType">The CLR type of the serialized payload</param>
    /// <returns>Task representing the asynchronous operation</returns>
    Task PublishMessageEnvelopeAsync(string channelName, Core.Event.MessageEnvelope message, Type messageType);

    /// <summary>
    /// Subscribe to a Redis channel and handle messages
    /// </summary>
    /// <param name="channelName">The channel name to subscribe to</param>
    /// <param name="handler">Message handler that receives the deserialized message</param>
    Task SubscribeAsync<T>(string channelName, Func<string, T, Task> handler);

    /// <summary>
    /// Subscribe to the default channel and handle messages
    /// </summary>
    /// <param name="handler">Message handler that receives the deserialized message</param>
    Task SubscribeAsync<T>(Func<string, T, Task> handler);
    
    /// <summary>
    /// Subscribe to any channel and get the channel name along with the message
    /// </summary>
    /// <param name="handler">Message handler that receives both channel name and message</param>
    Task SubscribeWithChannelAsync<T>(Func<string, T, Task> handler);

    /// <summary>
    /// Subscribe to a Redis channel and handle incoming message envelopes.
    /// </summary>
    /// <param name="channelName">The channel name to subscribe to</param>
    /// <returns>Task representing the asynchronous subscription operation</returns>
    Task SubscribeMessageEnvelopeAsync<T>(string channelName)
        where T : class, Core.Event.IIntegrationEvent;
}
