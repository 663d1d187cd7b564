/*
 * True only for Nullable<T> value types such as int?, never for reference types.
 */
namespace BuildingBlocks.UtilsExtensions;

public static class TypeExtensions
{
    public static bool IsNullableType(this Type t) => Nullable.GetUnderlyingType(t) is not null;
}
