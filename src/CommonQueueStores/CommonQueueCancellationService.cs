/*
 * Wraps the store's cancellation calls with argument checks and warning logs. Each cancel method
 * takes a comma-separated id string, splits it, and passes the array to the store, which cancels
 * by root queue id or by queue id. IsCanceledAsync decides from the root's statistics.
 */
using BuildingBlocks.CommonQueueStores.Models;
using Microsoft.Extensions.Logging;

namespace BuildingBlocks.CommonQueueStores;

/// <summary>
/// High-level service for cancelling import operations and background tasks
/// </summary>
public sealed class CommonQueueCancellationService : ICommonQueueCancellationService
{
    private readonly ICommonQueueStore _store;
    private readonly ILogger<CommonQueueCancellationService> _logger;

    public CommonQueueCancellationService(
        ICommonQueueStore store,
        ILogger<CommonQueueCancellationService> logger)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task CancelImportAsync(String rootQueueId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(rootQueueId, nameof(rootQueueId));

        _logger.LogWarning("Canceling entire import {RootQueueId}", rootQueueId);

        // Split does no trimming: "a, b" yields "a" and " b", and "a,,b" yields an empty entry.
        await _store.CancelByRootQueueIdAsync(rootQueueId.Split(','), cancellationToken);

        _logger.LogWarning("Import {RootQueueId} cancellation completed", rootQueueId);
    }

    public async Task CancelRootCommonQueueAsync(String rootQueueId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(rootQueueId, nameof(rootQueueId));

        _logger.LogWarning("Canceling root queue {RootQueueId}", rootQueueId);

        // This is the same store call as in CancelImportAsync; only the log text differs.
        await _store.CancelByRootQueueIdAsync(rootQueueId.Split(','), cancellationToken);

        _logger.LogWarning("Root queue {RootQueueId} cancellation completed", rootQueueId);
    }

    public async Task CancelStepExecutionAsync(String queueId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(queueId, nameof(queueId));

        _logger.LogWarning("Canceling step execution {QueueId}", queueId);

        await _store.CancelByQueueIdAsync(queueId.Split(','), cancellationToken);

        _logger.LogWarning("Step execution {QueueId} cancellation completed", queueId);
    }

    public async Task<bool> IsCanceledAsync(String rootQueueId, CancellationToken cancellationToken = default)
    {
        // There is no argument check here, and the id is passed whole, not split on commas.
        var stats = await _store.GetStatisticsByRootQueueIdAsync(rootQueueId, cancellationToken);
        // Pending 0, Processing 0, Failed 0 and Canceled 5 gives true; Canceled 0, or any failed
        // item, gives false, and a null result also gives false.
        return stats is { Pending: 0, Processing: 0, Failed: 0, Canceled: > 0 };
    }
}
