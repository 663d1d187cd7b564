/*
 * A registry of cancellation token sources keyed by process id. It can register a source, cancel
 * now or after a delay, remove an entry, read the token, and check whether a process is running.
 * The Try methods report their outcome as a bool. GetOrAdd uses existed to report whether the
 * entry was already there, and registration can take an optional timeout.
 */
using System.Threading;
using System.Threading.Tasks;
using System;

namespace BuildingBlocks.CommonQueueStores;

public interface IProcessCancellationStore
{
    bool TryRegisterProcess(string processId, CancellationTokenSource cts, TimeSpan? timeout = null);
    bool TryCancelProcess(string processId);
    ValueTask<bool> TryCancelProcessAsync(string processId);
    bool TryCancelAfter(string processId, TimeSpan delay);
    bool TryRemoveProcess(string processId);
    bool TryGetToken(string processId, out CancellationToken token);
    bool IsRunning(string processId);
    bool TryGetOrAdd(string processId, out CancellationTokenSource cts, TimeSpan? timeout = null);
    CancellationTokenSource GetOrAdd(string processId, Func<string, CancellationTokenSource> factory, out bool existed);
}
