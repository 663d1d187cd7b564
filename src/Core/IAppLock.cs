/*
 * Takes a named lock and returns a handle; disposing the handle releases it.
 */
namespace BuildingBlocks.Core;

public interface IAppLock
{
    Task<IAsyncDisposable> AcquireAsync(string key, TimeSpan timeout, CancellationToken cancellationToken = default);

    Task<IAsyncDisposable> AcquireByOptionsAsync(AcquireAppLockOptions options, CancellationToken cancellationToken = default);
}
