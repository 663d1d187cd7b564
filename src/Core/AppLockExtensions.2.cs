using BuildingBlocks.Core.Abstraction;
using Microsoft.Extensions.DependencyInjection;

namespace BuildingBlocks.Core;

public static class AppLockExtensions
{
    /// <summary>
    /// The token is not used; resolution throws if no IAppLock is registered.
    /// </summary>
    public static IAppLock GetRequiredAppLockService(this IServiceProvider sp,
        CancellationToken cancellationToken = default) => sp.GetRequiredService<IAppLock>();
}
