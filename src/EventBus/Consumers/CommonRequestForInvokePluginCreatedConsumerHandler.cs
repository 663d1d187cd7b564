/*
 * Consumes plugin-invocation request events by logging the plugin name and raw payload. It then
 * looks up an IInvokePluginDRPC registered under that plugin name as a DI key and passes it the
 * parsed payload.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BuildingBlocks.EventBus.Events;
using BuildingBlocks.Grpcs;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BuildingBlocks.EventBus.Consumers;
class CommonRequestForInvokePluginCreatedConsumerHandler(ILogger<CommonRequestForInvokePluginCreatedConsumerHandler> logger,
    IServiceProvider sp)
    : AbstractIntegrationEventConsumerHandler<CommonRequestForInvokePluginCreatedIntegrationEvent>(logger, sp)
{
    protected override async Task InternalHandle(CommonRequestForInvokePluginCreatedIntegrationEvent request, IEventConsumeContext context,
        string correlationId, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Handling {EventName} with plugin_name: {PluginName} payload: {Payload}", nameof(CommonRequestForInvokePluginCreatedIntegrationEvent),
            request.PluginName,
            request.Payload);

        // If no service is registered under this plugin name, the lookup returns null, so the
        // handler finishes without error and nothing is invoked.
        var invokePlugin = _sp.GetKeyedService<IInvokePluginDRPC>(request.PluginName);
        if (invokePlugin is not null)
        {
            await invokePlugin.InvokePluginAsync(request.ParsePayLoad(), cancellationToken);
        }
    }
}
