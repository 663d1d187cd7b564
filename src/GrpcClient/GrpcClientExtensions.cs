using Grpc.Net.ClientFactory;
using Microsoft.Extensions.DependencyInjection;

namespace BuildingBlocks.GrpcClient;

public static class GrpcClientExtensions
{
    /// <summary>
    /// Registers TClient as a named gRPC client that sends no tenant of its own; configureClient
    /// sets its address.
    /// </summary>
    public static IHttpClientBuilder AddCustomTenantlessGrpcClient<TClient>(this IServiceCollection services, string name,
        Action<IServiceProvider, GrpcClientFactoryOptions>? configureClient)
        where TClient : class
        => services.AddGrpcClient<TClient>(name, (sp, options) => configureClient?.Invoke(sp, options));
}
