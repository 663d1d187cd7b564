using Grpc.Net.ClientFactory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace BuildingBlocks.GrpcClient;

public static class GrpcClientUriExtensions
{
    /// <summary>
    /// The address configured for the named gRPC client, or null when it has none.
    /// </summary>
    public static string? GetGrpcClientUri(this IServiceProvider sp, string grpcClientName)
        => sp.GetService<IOptionsMonitor<GrpcClientFactoryOptions>>()?.Get(grpcClientName).Address?.ToString();
}
