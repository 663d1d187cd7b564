namespace BuildingBlocks.EFCore.EFQuery;

public static class GenericTypeExtensions
{
    /// <summary>
    /// True when the type, one of its base types or one of its interfaces is a closed form of
    /// <paramref name="openGenericType"/>, e.g. List&lt;int&gt; for IEnumerable&lt;&gt;.
    /// </summary>
    public static bool IsAssignableToGenericType(this Type givenType, Type openGenericType)
    {
        if (givenType.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == openGenericType))
            return true;

        for (var type = givenType; type is not null; type = type.BaseType)
            if (type.IsGenericType && type.GetGenericTypeDefinition() == openGenericType)
                return true;

        return false;
    }
}
