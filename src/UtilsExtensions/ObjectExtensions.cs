/*
 * NotBeNull returns its argument, or throws ArgumentNullException carrying the given name, else
 * the type's name.
 */
namespace BuildingBlocks.UtilsExtensions;

public static class ObjectExtensions
{
    public static T NotBeNull<T>(this T? obj, string? name = null) where T : class
        => obj ?? throw new ArgumentNullException(name ?? typeof(T).Name);
}
