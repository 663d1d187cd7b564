/*
 * The Acquire methods return a handle whose DisposeAsync releases the lock once. AcquireAsync only
 * wraps a key and timeout into options. AcquireByOptionsAsync chooses local when Type is Local and
 * distributed for any other value. A distributed hold starts a background renewal, which the
 * handle stops before deleting the key. Local locks live in this instance's dictionary, so they
 * exclude only callers that share the same AppLock object.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using StackExchange.Redis;

namespace BuildingBlocks.Core;

/// <summary>
/// Local: one in-process semaphore per key. Distributed: a Redis key holding a random token, taken
/// with SET NX, kept alive while held, deleted on release only while the token still matches.
/// Timeout is the longest wait; a lock not obtained in time throws TimeoutException.
/// </summary>
public class AppLock(IServiceProvider sp) : IAppLock
{
    /// <summary>
    /// Redis key lifetime; renewals every 10 seconds (Expiry / 3) keep it alive, and a holder that
    /// dies frees the key within 30 seconds of its last renewal.
    /// </summary>
    private static readonly TimeSpan Expiry = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// One semaphore per key, created with a count of 1, so only one holder per key at a time.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _localLocks = new();

    public Task<IAsyncDisposable> AcquireAsync(string key, TimeSpan timeout, CancellationToken cancellationToken = default)
        => AcquireByOptionsAsync(new AcquireAppLockOptions { Key = key, Timeout = timeout }, cancellationToken);

    public Task<IAsyncDisposable> AcquireByOptionsAsync(AcquireAppLockOptions options, CancellationToken cancellationToken = default)
        => options.Type == AcquireAppLockType.Local
            ? AcquireLocalAsync(options, cancellationToken)
            : AcquireDistributedAsync(options, cancellationToken);

    private async Task<IAsyncDisposable> AcquireLocalAsync(AcquireAppLockOptions options, CancellationToken cancellationToken)
    {
        // In a race GetOrAdd may build a spare semaphore, but only one is stored, and every caller
        // waits on that one.
        var semaphore = _localLocks.GetOrAdd(options.Key, _ => new SemaphoreSlim(1, 1));
        // WaitAsync returns false when the timeout passes; cancellation throws
        // OperationCanceledException instead.
        if (!await semaphore.WaitAsync(options.Timeout, cancellationToken))
            throw new TimeoutException($"App lock '{options.Key}' was not acquired within {options.Timeout}.");
        return new Releaser(() => { semaphore.Release(); return Task.CompletedTask; });
    }

    private async Task<IAsyncDisposable> AcquireDistributedAsync(AcquireAppLockOptions options, CancellationToken cancellationToken)
    {
        var db = sp.GetRequiredService<IConnectionMultiplexer>().GetDatabase();
        RedisKey key = $"AppLock:{options.Key}";
        // A fresh random token per acquisition lets extend and release act only while this holder
        // still owns the key.
        RedisValue token = Guid.NewGuid().ToString("N");
        var deadline = DateTime.UtcNow + options.Timeout;

        // The deadline is checked only after a failed take, so a zero timeout still tries once.
        // With a 250 ms timeout, attempts run at about 0, 100, 200 and 300 ms, then it throws.
        while (!await db.LockTakeAsync(key, token, Expiry))
        {
            if (DateTime.UtcNow >= deadline)
                throw new TimeoutException($"App lock '{options.Key}' was not acquired within {options.Timeout}.");
            await Task.Delay(RetryDelay, cancellationToken);
        }

        // Release stops the renewal and awaits it before deleting, so no extend is still in flight
        // when the key is released.
        var stop = new CancellationTokenSource();
        var renewal = RenewAsync(db, key, token, stop.Token);
        return new Releaser(async () =>
        {
            await stop.CancelAsync();
            await renewal;
            stop.Dispose();
            await db.LockReleaseAsync(key, token);
        });
    }

    /// <summary>
    /// Extends the key by Expiry every third of Expiry until cancelled; the cancellation ends the
    /// loop quietly.
    /// </summary>
    private static async Task RenewAsync(IDatabase db, RedisKey key, RedisValue token, CancellationToken stop)
    {
        try
        {
            while (true)
            {
                await Task.Delay(Expiry / 3, stop);
                await db.LockExtendAsync(key, token, Expiry);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// The exchange lets release run only on the first dispose, even with repeated or concurrent
    /// calls.
    /// </summary>
    private sealed class Releaser(Func<Task> release) : IAsyncDisposable
    {
        private int _released;

        public async ValueTask DisposeAsync()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0)
                await release();
        }
    }
}
