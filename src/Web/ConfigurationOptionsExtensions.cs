using Microsoft.Extensions.Configuration;

namespace BuildingBlocks.Web;

public static class ConfigurationOptionsExtensions
{
    /// <summary>
    /// The section bound to T; null when the section is absent.
    /// </summary>
    public static T? GetOptions<T>(this IConfiguration configuration, string section)
        => configuration.GetSection(section).Get<T>();
}
