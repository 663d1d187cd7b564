using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace BuildingBlocks.Web;

public static class ServiceCollectionOptionsExtensions
{
    /// <summary>
    /// Binds a section of the configuration registered in the collection; an absent section gives
    /// a default instance.
    /// </summary>
    public static T GetOptions<T>(this IServiceCollection services, string section) where T : new()
    {
        var configuration = services.Select(d => d.ImplementationInstance).OfType<IConfiguration>().LastOrDefault()
                            ?? services.BuildServiceProvider().GetRequiredService<IConfiguration>();
        return configuration.GetOptions<T>(section) ?? new T();
    }

    /// <summary>
    /// The section bound to T; null when the section is absent.
    /// </summary>
    public static T? BindOptions<T>(this IConfiguration configuration, string section)
        => configuration.GetOptions<T>(section);
}
