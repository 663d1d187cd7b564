using BuildingBlocks.Core.CQRS;

namespace BuildingBlocks.Core;

public static class GenericExtensions
{
    /// <summary>
    /// A request is a command unless it is an IQuery.
    /// </summary>
    public static bool IsCQRSCommand(Type requestType)
        => !requestType.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IQuery<>));
}
