/*
 * Cancels queue work at three scopes: an import and a root queue, both by root id, or a single
 * step by queue id. It also reports whether a root queue is canceled.
 */
using System.Threading;
using System.Threading.Tasks;

namespace BuildingBlocks.CommonQueueStores;

public interface ICommonQueueCancellationService
{
    Task CancelImportAsync(string rootQueueId, CancellationToken cancellationToken = default);
    Task CancelRootCommonQueueAsync(string rootQueueId, CancellationToken cancellationToken = default);
    Task CancelStepExecutionAsync(string queueId, CancellationToken cancellationToken = default);
    Task<bool> IsCanceledAsync(string rootQueueId, CancellationToken cancellationToken = default);
}
