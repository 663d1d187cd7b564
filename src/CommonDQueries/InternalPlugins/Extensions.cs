/*
 * Registers every concrete, non-generic class implementing IInvokePluginDRPC as a keyed scoped
 * service, keyed by its simple type name, scanning either this assembly or caller-supplied
 * assemblies.
 */
using BuildingBlocks.Grpcs;

using Microsoft.Extensions.DependencyInjection;

using System.Reflection;

namespace BuildingBlocks.CommonDQueries.InternalPlugins;

public static class Extensions
{
    public static void AddBBInternalDRPCPlugins(this IServiceCollection services)
    {
        var types = typeof(Extensions).Assembly.GetTypes()
            .Where(f => f.IsClass && !f.IsGenericType && !f.IsAbstract && f.IsAssignableTo(typeof(IInvokePluginDRPC)));

        // The key is type.Name without namespace, so same-named plugins in different namespaces
        // share one key.
        foreach (var type in types)
            services.AddKeyedScoped(typeof(IInvokePluginDRPC), type.Name, type);
    }

    public static void AddCustomDRPCPlugins(this IServiceCollection services, params Assembly[] assemblies)
    {
        // Passing no assemblies registers nothing.
        var types = assemblies.SelectMany(f => f.GetTypes())
            .Where(f => f.IsClass && !f.IsGenericType && !f.IsAbstract && f.IsAssignableTo(typeof(IInvokePluginDRPC)));

        foreach (var type in types)
            services.AddKeyedScoped(typeof(IInvokePluginDRPC), type.Name, type);
    }
}
