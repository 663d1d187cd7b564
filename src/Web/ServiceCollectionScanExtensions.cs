using System.Reflection;
using Microsoft.Extensions.DependencyInjection;

namespace BuildingBlocks.Web;

public static class ServiceCollectionScanExtensions
{
    /// <summary>
    /// Registers every concrete class of the assemblies that implements TService as a scoped TService.
    /// </summary>
    public static IServiceCollection AddCustomScopedServicesFromAssemblies<TService>(this IServiceCollection services, Assembly[] assemblies)
    {
        foreach (var type in assemblies.SelectMany(a => a.GetTypes())
                     .Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition && t.IsAssignableTo(typeof(TService))))
            services.AddScoped(typeof(TService), type);
        return services;
    }
}
