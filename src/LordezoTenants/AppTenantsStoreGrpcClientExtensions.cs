/*
 * Registers the tenants-store gRPC client and its wrapper, and offers lookups that build the
 * wrapper by hand when it cannot be resolved.
 */
using BuildingBlocks.GrpcClient;
using BuildingBlocks.Web;
using App.Grpc.Protobuf.LordezoTenantsStore.v0101;
using Grpc.Net.ClientFactory;
using Microsoft.Extensions.DependencyInjection;

namespace BuildingBlocks.LordezoTenants;

public static class AppTenantsStoreGrpcClientExtensions
{
    public static IServiceCollection AddCustomTenantsStoreGrpcClient(this IServiceCollection services,
        string grpcClientName = "LordezoTenantsStore",
        Action<IServiceProvider, GrpcClientFactoryOptions>? configureClient = null)
    {
        services.AddCustomTenantlessGrpcClient<LordezoTenantsStore.LordezoTenantsStoreClient>(grpcClientName, configureClient);

        // Only the interface is registered here, so the concrete-type lookups below rely on their
        // fallback unless the concrete type is registered some other way.
        services.AddTransient<IAppTenantsStoreGrpcClient, AppTenantsStoreGrpcClient>();
         
        return services;
    }

    /// <summary>
    /// Throws when the fallback needs AppOptions or the generated client and either is not
    /// registered.
    /// </summary>
    public static AppTenantsStoreGrpcClient GetRequiredTenantsStoreGrpcClient(this IServiceProvider sp)
        => sp.GetService<AppTenantsStoreGrpcClient>() ?? new(
            sp,
            sp.GetRequiredService<AppOptions>(),
            sp.GetRequiredService<LordezoTenantsStore.LordezoTenantsStoreClient>());

    /// <summary>
    /// Returns null only when neither the wrapper nor the generated client resolves. AppOptions is
    /// still required once the generated client is found.
    /// </summary>
    public static AppTenantsStoreGrpcClient? GetTenantsStoreGrpcClient(this IServiceProvider sp)
    {
        var client = sp.GetService<AppTenantsStoreGrpcClient>();

        if (client is null)
        {
            ///It means that AddCustomTenantsStoreGrpcClient was not called.
            var storeServiceClient = sp.GetService<LordezoTenantsStore.LordezoTenantsStoreClient>();

            return storeServiceClient is null ? null : new(
                sp,
                sp.GetRequiredService<AppOptions>(),
                sp.GetRequiredService<LordezoTenantsStore.LordezoTenantsStoreClient>());
        }

        return client;
    }
}
