/*
 * Contract for a consumer that processes one raw event message inside a supplied service scope and
 * reports a processing outcome.
 */
using RabbitMQ.Client.Events;
using Microsoft.Extensions.DependencyInjection;
using System.Threading.Tasks;
using BuildingBlocks.MSEventBusRabbitMQ;

namespace BuildingBlocks.EventBus.Abstractions;

internal interface IEventBusConsumerProcessEvent : IAsyncDisposable
{
    /// <summary>
    /// Delivery arguments are optional, so callers without a broker delivery can pass none.
    /// </summary>
    Task<AbstractRabbitMqService.EnumProcessEvent> ProcessEvent(AsyncServiceScope scope, string eventName, string message, BasicDeliverEventArgs? eventArgs = null);
}
