using static App.Grpc.Protobuf.Common.v1.CommonServiceLookupsService;
using Grpc.Net.ClientFactory;
using Microsoft.Extensions.Configuration;
using Serilog;
using System;
using System.Net.Http;


namespace Microsoft.Extensions.DependencyInjection;

public static class LookupCommonSPExtensions
{
    public static CommonServiceLookupsServiceClient GetCommonLookupsServiceClient(
        this IServiceProvider sp,
        string grpcClientName)
    {
        // The client registered under the name, with the address configured for it (WithHost
        // only sets the :authority header, which Grpc.Net.Client does not route by). Returns null
        // when no gRPC client is registered at all.
        return sp.GetService<GrpcClientFactory>()?.CreateClient<CommonServiceLookupsServiceClient>(grpcClientName);
    }
}
