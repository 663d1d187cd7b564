using static App.Grpc.Protobuf.Common.v1.CommonServiceLookupsService;
using BuildingBlocks.GrpcClient;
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
        // When no URI is configured under the name, the name itself is used as the base address.
        string baseAddress = sp.GetGrpcClientUri(grpcClientName) ?? grpcClientName;
        // Returns null when no client is registered, since the null-conditional skips WithHost.
        return sp.GetService<CommonServiceLookupsServiceClient>()
            ?.WithHost(baseAddress);
    }
}
