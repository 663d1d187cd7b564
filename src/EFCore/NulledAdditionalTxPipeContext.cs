/*
 * Collects commands and runs them later in queue order, with every failure swallowed.
 */
using System.Collections.Concurrent;

namespace BuildingBlocks.EFCore;

public class NulledAdditionalTxPipeContext : IAdditionalTxPipeContext
{
    /// <summary>
    /// Lazy means the queue is only created by the first AddCommand.
    /// </summary>
    readonly Lazy<ConcurrentQueue<Func<Task>>> Commands = new(() => []);

    public void AddCommand<T>(Func<Task<T>> command)
    {
        Commands.Value.Enqueue(command);
    }

    public async Task ApplyAllAsync(CancellationToken cancellationToken)
    {
        if (Commands.IsValueCreated)
        {
            // Dequeuing drains the queue, so a later call runs only commands added after this one.
            while (Commands.Value.TryDequeue(out var command))
            {
                try
                {
                    await command();
                }
                catch
                {
                    /*ignore*/
                }
            }
        }
    }
}
