/*
 * Registers the pipeline service as scoped, one instance per scope; TryAdd leaves any existing
 * ICommonLinqQueryPipeline registration in place.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace BuildingBlocks.CommonLinq.V1.CommonLinqQueryPipeline;
public static class DependencyInjectionExtensions {

    public static IServiceCollection AddCommonLinqQueryPipeline(this IServiceCollection services) {
        services.TryAddScoped<ICommonLinqQueryPipeline, CommonLinqQueryPipeline>();
        return services;
    }
}
