/*
 * Lets a command build, from services, the options of the app lock it needs.
 */
using BuildingBlocks.Core;

namespace BuildingBlocks.Behaviors;

public interface IAppLockCommand
{
    Task<AcquireAppLockOptions> GetAppLockOptionsAsync(IServiceProvider sp, CancellationToken cancellationToken);
}
