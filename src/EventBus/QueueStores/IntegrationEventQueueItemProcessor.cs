/*
 * Runs integration-event queue items from the common queue store. CanProcess accepts only
 * IntegrationEventQueueItemPayloadEnvelope payloads. ProcessAsync rejects items whose stored state
 * is Canceled, then hands the event name and message JSON to the message envelope processor. On
 * failure it records the exception details in the envelope's Properties and FailureReason and
 * throws a CommonQueueItemProcessingException. On success it returns the same envelope. In both
 * cases a timer tracker for the attempt is appended.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using BuildingBlocks.CommonQueueStores;
using BuildingBlocks.CommonQueueStores.Models;
using BuildingBlocks.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BuildingBlocks.EventBus.QueueStores;

class IntegrationEventQueueItemProcessor : ICommonQueueItemProcessor
{
    private readonly IServiceProvider _sp;
    private readonly ILogger<IntegrationEventQueueItemProcessor> _logger;
    private readonly Lazy<IMessageEnvelopeProcessor> _messageEnvelopeProcessor;

    public IntegrationEventQueueItemProcessor(IServiceProvider sp,
        ILogger<IntegrationEventQueueItemProcessor> logger)
    {
        _sp = sp;
        _logger = logger;
        // The envelope processor is resolved from the container on first use, not when this
        // processor is constructed.
        _messageEnvelopeProcessor = new Lazy<IMessageEnvelopeProcessor>(() => sp.GetRequiredService<IMessageEnvelopeProcessor>());
    }

    public bool CanProcess<T>(string queueId, IContextService _ctx, CommonQueueItem queueItem, T payload)
    {
        // Checks only the payload type; ProcessAsync throws NotSupportedException for any payload
        // this returns false for.
        return payload is IntegrationEventQueueItemPayloadEnvelope;
    }

    public async Task<CommonQueueItemProcessorResponse> ProcessAsync<T>(
        string queueId,
        string workerId,
        IContextService _ctx,
        CommonQueueItem queueItem,
        T payload,
        CancellationToken cancellationToken)
    {
        if (payload is IntegrationEventQueueItemPayloadEnvelope record)
        {
            // Re-reads the item's state from the current store, using a default token rather than
            // the caller's, so the decision rests on the stored state and not the passed-in item.
            // A Canceled state is thrown as a 400 processing exception carrying that state.
            var state = await _ctx.GetCurrentCommonQueueStore()
                .GetStateByItemIdAsync(queueItem.Id, default);
            if (state == CommonQueueItemState.Canceled)
            {
                throw new CommonQueueItemProcessingException(
                    workerId,
                    queueItem.Id,
                    state.GetValueOrDefault(),
                    "Item_Canceled",
                    null,
                    statusCode: HttpStatusCode.BadRequest,
                    errorCode: 400);
            }

            var startedAt = DateTime.UtcNow;
            try
            {
                try
                {
                    await _messageEnvelopeProcessor.Value
                        .ProcessJsonMessageEnvelopeAsync(record.EventName, record.Message, cancellationToken);
                }
                catch (CommonQueueItemProcessingException e)
                {
                    // A processing exception from the envelope processor is recorded and rethrown
                    // unchanged, keeping its own state and codes. TryAdd leaves any value already
                    // stored under a key, so earlier entries win.
                    record.Properties.TryAdd("Exception", e.GetType().Name);
                    record.Properties.TryAdd("ExceptionMsg", e.Message);
                    record.Properties.TryAdd("ExceptionSource", e.Source);
                    record.Properties.TryAdd("ExceptionStackTrace", e.StackTrace);
                    if (e.InnerException is not null)
                    {
                        record.Properties.TryAdd("InnerException", e.InnerException?.GetType().Name);
                        record.Properties.TryAdd("InnerExceptionMsg", e.InnerException?.Message);
                        record.Properties.TryAdd("InnerExceptionSource", e.InnerException?.Source);
                        record.Properties.TryAdd("InnerExceptionStackTrace", e.InnerException?.StackTrace);
                    }

                    record.FailureReason = e.GetType().Name;
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other exception is logged and recorded, then replaced by a Failed-state
                    // processing exception with status and errorCode 400 that carries only
                    // ex.Message.
                    _logger.LogError(ex, "Error while processing event [{EventName}]", record.EventName);

                    record.FailureReason = ex.GetType().Name;

                    record.Properties.TryAdd("Exception", ex.GetType().Name);
                    record.Properties.TryAdd("ExceptionMsg", ex.Message);
                    record.Properties.TryAdd("ExceptionSource", ex.Source);
                    record.Properties.TryAdd("ExceptionStackTrace", ex.StackTrace);
                    if (ex.InnerException is not null)
                    {
                        record.Properties.TryAdd("InnerException", ex.InnerException?.GetType().Name);
                        record.Properties.TryAdd("InnerExceptionMsg", ex.InnerException?.Message);
                        record.Properties.TryAdd("InnerExceptionSource", ex.InnerException?.Source);
                        record.Properties.TryAdd("InnerExceptionStackTrace", ex.InnerException?.StackTrace);
                    }

                    throw new CommonQueueItemProcessingException(
                        workerId,
                        queueItem.Id,
                        CommonQueueItemState.Failed,
                        ex.Message,
                        null,
                        statusCode: HttpStatusCode.BadRequest,
                        errorCode: 400);
                }
            }
            finally
            {
                // This runs in finally, so a tracker is added whether the attempt succeeds or
                // throws.
                record.TimerTrackers.Add(CommonQueueItemTimerTracker.Create("EventProcessor", startedAt));
            }

            // The returned payload is the same envelope object, now holding the new timer tracker.
            return new CommonQueueItemProcessorResponse
            {
                Payload = record,
                Item = queueItem
            };
        }

        throw new NotSupportedException();
    }
}
