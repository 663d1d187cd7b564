using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;

namespace BuildingBlocks.Core.Extensions.ServiceCollectionExtensions;

public static class ValidatedOptionsExtensions
{
    /// <summary>
    /// Binds the section (by default the type's name) and validates it on start: data annotations,
    /// and every C# required member must be set.
    /// </summary>
    public static IServiceCollection AddValidatedOptions<T>(this IServiceCollection services, string? sectionName = null)
        where T : class
    {
        services.AddOptions<T>()
            .BindConfiguration(sectionName ?? typeof(T).Name)
            .ValidateDataAnnotations()
            .Validate(o => typeof(T).GetProperties()
                    .Where(p => p.IsDefined(typeof(RequiredMemberAttribute)))
                    .All(p => p.GetValue(o) is not null),
                $"A required member of {typeof(T).Name} is missing.")
            .ValidateOnStart();
        return services;
    }
}
