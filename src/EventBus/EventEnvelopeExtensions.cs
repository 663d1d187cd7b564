/*
 * Runs an incoming integration event inside a tenant-specific service scope built from the
 * envelope headers. It resolves the consumer from that scope, so the consumer's dependencies see
 * the tenant context.
 */
using BuildingBlocks.Core.Event;
using Microsoft.Extensions.DependencyInjection;
using BuildingBlocks.EventBus.Abstractions;
using BuildingBlocks.Web;
using BuildingBlocks.LordezoTenants;

namespace BuildingBlocks.EventBus;

public static class EventEnvelopeExtensions
{
    public static async Task HandleAsync<TMessage>(this MessageEnvelope<TMessage> envelope, string eventName, string message, IServiceScopeFactory serviceScopeFactory) where TMessage : class, IIntegrationEvent
    {
        // Envelopes without a non-empty TenantId header are ignored: nothing is resolved and the
        // task completes.
        if (envelope.Headers.TryGetValue("TenantId", out var tenantId) && !string.IsNullOrEmpty(tenantId?.ToString()))
        {
            await using var scope = serviceScopeFactory.CreateAsyncScope();
            // An unknown tenant identifier stops processing with an exception before any tenant
            // scope exists.
            var tenantInfo = await scope.ServiceProvider.GetRequiredService<ILordezoTenantsService>().TryGetByIdentifierAsync(tenantId.ToString()!)
            ?? throw new Exception($"Tenant not found for identifier: {tenantId}");
            // CorrelationId and RequestHostDomain may be null, but UserName and UserId values must
            // be non-null, since they are read without a null check.
            await using var tenantScope = scope.ServiceProvider.CreateTenantAsyncScope(tenantInfo, envelope.Headers["CorrelationId"]?.ToString(), envelope.Headers["RequestHostDomain"]?.ToString(), envelope.Headers["UserName"].ToString(), envelope.Headers["UserId"].ToString());

            await ProcessEvent(tenantScope, eventName, message);
        }
    }

    public static Task ProcessEvent(AsyncServiceScope scope, string eventName, string message)
    {
        // The processor is resolved from the given scope, and its outcome value is not passed on
        // to the caller.
        return scope.ServiceProvider.GetRequiredService<IEventBusConsumerProcessEvent>()
            .ProcessEvent(scope, eventName!, message!);
    }
}
