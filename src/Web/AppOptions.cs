namespace BuildingBlocks.Web;

/// <summary>
/// The service's own settings, bound from the "AppOptions" section.
/// </summary>
public class AppOptions
{
    public string Name { get; set; } = string.Empty;
    public string? ServiceClusterName { get; set; }
    public string? ServicePlatform { get; set; }
}
