/*
 * Internal async-disposable consumer whose dead consuming is started with a stopping token.
 */
namespace BuildingBlocks.EventBus.Abstractions;

internal interface IDeadEventBusConsumer : IAsyncDisposable
{
    Task StartDeadConsumingAsync(CancellationToken stoppingToken);
}
