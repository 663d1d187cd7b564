/*
 * Registers T's options through AddValidatedOptions and then exposes the bound T directly, so
 * consumers can inject T itself.
 */
using BuildingBlocks.Core.Extensions.ServiceCollectionExtensions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace BuildingBlocks.Web;

public static class ValidateOptionsExtensions
{
    /// <summary>
    /// As AddValidatedOptions, and also registers the bound T itself.
    /// </summary>
    public static IServiceCollection AddValidateOptions<T>(this IServiceCollection services, string? sectionName = null)
        where T : class
    {
        services.AddValidatedOptions<T>(sectionName);
        // The singleton is built on first resolution from IOptions<T>.Value and kept from then on.
        services.AddSingleton(sp => sp.GetRequiredService<IOptions<T>>().Value);
        return services;
    }
}
