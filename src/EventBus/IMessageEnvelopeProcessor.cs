/*
 * Declares processing of message envelopes for a named event, either as raw JSON text or as a
 * typed MessageEnvelope of an integration event. Each form has a scoped variant that takes an
 * AsyncServiceScope supplied by the caller.
 */
using BuildingBlocks.Core.Event;
using Microsoft.Extensions.DependencyInjection;

namespace BuildingBlocks.EventBus;

public interface IMessageEnvelopeProcessor
{
    Task ProcessJsonMessageEnvelopeAsync(string eventName, string message, CancellationToken cancellationToken = default);

    Task ScopedProcessJsonMessageEnvelopeAsync(AsyncServiceScope scope, string eventName, string message, CancellationToken cancellationToken = default);

    Task ProcessMessageEnvelopeAsync<T>(string eventName, MessageEnvelope<T> envelope, CancellationToken cancellationToken = default)
        where T : class, IIntegrationEvent;

    Task ScopedProcessMessageEnvelopeAsync<T>(AsyncServiceScope scope, string eventName, MessageEnvelope<T> integrationEventMsgEnv, CancellationToken cancellationToken = default)
         where T : class, IIntegrationEvent;
}
