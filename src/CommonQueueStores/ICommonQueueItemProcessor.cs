/*
 * Queue item processors. CanProcess reports whether a processor handles a given item and typed
 * payload. ProcessAsync handles that item for a worker, using the same payload type, and returns a
 * processor response.
 */
using System.Threading;
using System.Threading.Tasks;
using BuildingBlocks.Core;
using BuildingBlocks.CommonQueueStores.Models;

namespace BuildingBlocks.CommonQueueStores;

public interface ICommonQueueItemProcessor
{
    bool CanProcess<T>(string queueId, IContextService ctx, CommonQueueItem queueItem, T payload);

    Task<CommonQueueItemProcessorResponse> ProcessAsync<T>(
        string queueId,
        string workerId,
        IContextService ctx,
        CommonQueueItem queueItem,
        T payload,
        CancellationToken cancellationToken);
}
