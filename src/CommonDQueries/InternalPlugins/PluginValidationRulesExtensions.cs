/*
 * Finds concrete request and internal-command classes in the loaded assemblies and builds a closed
 * IValidator<T> type for each. It then resolves every registered validator of those types from a
 * service provider, and separately turns an enum into a name-to-int map. Resolution is lazy, so
 * the assembly scan reruns on each enumeration.
 */
using System.Reflection;
using BuildingBlocks.Core.Event;
using FluentValidation;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
namespace BuildingBlocks.CommonDQueries.InternalPlugins;
internal static class PluginValidationRulesExtensions
{
    public static Dictionary<string, object> GetEnumValues<TEnum>()
    {
        var enumValues = new Dictionary<string, object>();
        foreach (var val in Enum.GetValues(typeof(TEnum)))
        {
            // Duplicate names keep their first entry, and the unboxing cast needs an int-backed
            // enum.
            enumValues.TryAdd(val.ToString(), (int)val);
        }
        return enumValues;
    }
    public static IEnumerable<Type> GetAllValidatorTpes(string? search = null)
    {
        return AppDomain.CurrentDomain.GetAssemblies()
          .SelectMany(a =>
          {
              // An assembly whose types fail to load adds nothing instead of stopping the scan.
              try { return a.GetTypes(); }
              catch { return Array.Empty<Type>(); }
          })
          .Where(f => f != null
              && f.IsClass && !f.IsAbstract
              && !f.IsGenericType
              && (typeof(IBaseRequest).IsAssignableFrom(f)
              || typeof(IInternalCommand).IsAssignableFrom(f)))
            .Where(
                f => string.IsNullOrEmpty(search)
                || (f.FullName ?? f.Name).Contains(search)
             )
          .Select(f => typeof(IValidator<>).MakeGenericType(f));
    }
    public static IEnumerable<IValidator> GetAllValidatorInstances(this IServiceProvider sp, string? search = null)
    {
        foreach (var t in GetAllValidatorTpes(search))
        {
            // One request type may have several registered validators, and each non-null one is
            // returned.
            var services = sp.GetServices(t);
            foreach (var s in services.Where(f => f != null)) yield return (IValidator)s!;
        }
    }
}
