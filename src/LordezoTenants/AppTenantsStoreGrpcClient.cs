/*
 * Wraps the generated tenants-store gRPC client so that every GetAll, TryGet and
 * TryGetByIdentifier request carries extra context entries before it is sent: an "ArgsReplaceMode"
 * flag of "1", the app options as JSON and, when they are registered, the service database options
 * as JSON. Each call has two overloads. The headers/deadline/token overload packs its arguments
 * into CallOptions and delegates to the CallOptions overload. That overload fills request.Context
 * and then forwards to the wrapped client. Because TryAdd is used, a key the caller already set
 * keeps the caller's value.
 */
using App.Grpc.Protobuf.LordezoTenantsStore.v0101;
using App.Grpc.Protobuf.LordezoTenantsStore.v0101.DTO;
using BuildingBlocks.EFCore;
using BuildingBlocks.Web;
using Grpc.Core;
using Microsoft.Extensions.DependencyInjection;
using System.Text.Json;

namespace BuildingBlocks.LordezoTenants;

public class AppTenantsStoreGrpcClient : IAppTenantsStoreGrpcClient
{
    /// <summary>
    /// Kept so the optional ServiceDbOptions can be looked up lazily on each call rather than fixed
    /// at construction.
    /// </summary>
    protected readonly IServiceProvider _serviceProvider;

    protected readonly AppOptions _appOptions;

    protected readonly LordezoTenantsStore.LordezoTenantsStoreClient _storeClient;

    /// <summary>
    /// Resolved from the provider on every access and null when no ServiceDbOptions is registered,
    /// so the null check and the serialization below each perform a lookup.
    /// </summary>
    protected ServiceDbOptions? ServiceDbOptions => _serviceProvider.GetService<ServiceDbOptions>();

    public AppTenantsStoreGrpcClient(IServiceProvider serviceProvider,
        AppOptions appOptions, 
        LordezoTenantsStore.LordezoTenantsStoreClient storeClient)
    {
        _serviceProvider = serviceProvider;
        _appOptions = appOptions;
        _storeClient = storeClient;
    }

    public virtual AsyncUnaryCall<LordezoTenantsInfoListResDtoMessage> GetAllAsync(GetAllRequest request, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
    {
        // Folds the loose arguments into CallOptions so the context enrichment lives only in the
        // other overload.
        return GetAllAsync(request, new CallOptions(headers, deadline, cancellationToken));
    }

    public virtual AsyncUnaryCall<LordezoTenantsInfoListResDtoMessage> GetAllAsync(GetAllRequest request, CallOptions options)
    {
        ///Extend request context with ArgsReplaceMode and extra parameters
        request.Context.TryAdd("ArgsReplaceMode", "1");

        // Serializes the whole AppOptions object on every call, so the request size grows with
        // whatever that object holds.
        request.Context.TryAdd("AppOptions", JsonSerializer.Serialize(_appOptions));

        if (ServiceDbOptions is not null)
        {
            request.Context.TryAdd("ServiceDbOptions", JsonSerializer.Serialize(ServiceDbOptions));
        }

        // The request is changed in place, so a request object reused across calls already has
        // these keys, and TryAdd leaves them as they were.
        return _storeClient.GetAllAsync(request, options);
    }

    public virtual AsyncUnaryCall<LordezoTenantInfoResDtoMessage> TryGetAsync(TryGetRequest request, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
    {
        return TryGetAsync(request, new CallOptions(headers, deadline, cancellationToken));
    }

    public virtual AsyncUnaryCall<LordezoTenantInfoResDtoMessage> TryGetAsync(TryGetRequest request, CallOptions options)
    {
        ///Extend request context with ArgsReplaceMode and extra parameters
        request.Context.TryAdd("ArgsReplaceMode", "1");

        request.Context.TryAdd("AppOptions", JsonSerializer.Serialize(_appOptions));

        if (ServiceDbOptions is not null)
        {
            request.Context.TryAdd("ServiceDbOptions", JsonSerializer.Serialize(ServiceDbOptions));
        }

        return _storeClient.TryGetAsync(request, options);
    }

    public virtual AsyncUnaryCall<LordezoTenantInfoResDtoMessage> TryGetByIdentifierAsync(TryGetByIdentifierRequest request, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
    {
        return TryGetByIdentifierAsync(request, new CallOptions(headers, deadline, cancellationToken));
    }

    public virtual AsyncUnaryCall<LordezoTenantInfoResDtoMessage> TryGetByIdentifierAsync(TryGetByIdentifierRequest request, CallOptions options)
    {
        ///Extend request context with ArgsReplaceMode and extra parameters
        request.Context.TryAdd("ArgsReplaceMode", "1");

        request.Context.TryAdd("AppOptions", JsonSerializer.Serialize(_appOptions));

        if (ServiceDbOptions is not null)
        {
            request.Context.TryAdd("ServiceDbOptions", JsonSerializer.Serialize(ServiceDbOptions));
        }

        return _storeClient.TryGetByIdentifierAsync(request, options);
    }
}
