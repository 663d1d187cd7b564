using BuildingBlocks.CommonQueueStores.Models;
using BuildingBlocks.CommonQueueStores.Payload;
using BuildingBlocks.Core;
using BuildingBlocks.LordezoTenants.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BuildingBlocks.CommonQueueStores;

/// <summary>
/// Drains one tenant's queue: claims Pending items as its worker id, keeps at most maxConcurrentTasks
/// in flight, hands each item to every ICommonQueueItemProcessor that can process it, then completes
/// or fails it. Work on an item stops when the store signals a cancel of its root, queue or parent.
/// </summary>
public sealed class CommonQueueWorker : IAsyncDisposable
{
    private static readonly TimeSpan PollDelay = TimeSpan.FromSeconds(1);

    private readonly IServiceProvider _scopeProv;
    private readonly ApplicationTenantInfo _appTenantInfo;
    private readonly ICommonQueueStore _store;
    private readonly IContextService _contextService;
    private readonly ILogger<CommonQueueWorker> _logger;
    private readonly CommonQueuePayloadTypeRegistry _payloadTypeRegistry;
    private readonly string _workerId;
    private readonly string _queueId;
    private readonly TimeSpan _workerTimeout;
    private readonly TimeSpan _startDelayFrom;
    private readonly TimeSpan _startDelayTo;
    private readonly int _maxConcurrentTasks;
    private readonly int _maxClaimItems;
    private readonly CancellationTokenSource _stopClaiming = new();
    private CancellationTokenSource? _cts;
    private Task? _run;

    public event EventHandler<CommonQueueItemProcessedEventArgs>? ItemProcessed;
    public event EventHandler<CommonQueueItemFailedEventArgs>? ItemFailed;

    public CommonQueueWorker(IServiceProvider scopeProv, ApplicationTenantInfo appTenantInfo,
        ICommonQueueStore commonQueueStore, IContextService contextService, ILogger<CommonQueueWorker> logger,
        CommonQueuePayloadTypeRegistry payloadTypeRegistry, string workerId, string queueId, TimeSpan workerTimeout,
        TimeSpan startDelayFrom, TimeSpan startDelayTo, int maxConcurrentTasks, int maxClaimItems)
    {
        ArgumentException.ThrowIfNullOrEmpty(workerId);
        ArgumentException.ThrowIfNullOrEmpty(queueId);
        _scopeProv = scopeProv;
        _appTenantInfo = appTenantInfo;
        _store = commonQueueStore;
        _contextService = contextService;
        _logger = logger;
        _payloadTypeRegistry = payloadTypeRegistry;
        _workerId = workerId;
        _queueId = queueId;
        _workerTimeout = workerTimeout;
        _startDelayFrom = startDelayFrom;
        _startDelayTo = startDelayTo;
        _maxConcurrentTasks = Math.Max(maxConcurrentTasks, 1);
        _maxClaimItems = Math.Max(maxClaimItems, 1);
    }

    /// <summary>
    /// Runs until the token is cancelled, the worker timeout passes, StopAsync is called or, with
    /// stopWhenQueueEmpty, nothing is Pending or in flight. With runInBackground false it returns once
    /// the run has ended; otherwise at once, and StopAsync ends the run.
    /// </summary>
    public async Task StartAsync(bool runInBackground, bool stopWhenQueueEmpty, CancellationToken cancellationToken)
    {
        if (_run is not null)
            throw new InvalidOperationException("The worker has already been started.");

        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _cts.CancelAfter(_workerTimeout);
        _run = RunAsync(stopWhenQueueEmpty, _cts.Token);

        if (!runInBackground)
            await _run;
    }

    /// <summary>
    /// Claims nothing more and gives the items in flight the grace period to finish; then cancels them.
    /// </summary>
    public async Task StopAsync(TimeSpan gracePeriod)
    {
        if (_run is null)
            return;

        await _stopClaiming.CancelAsync();
        try
        {
            await _run.WaitAsync(gracePeriod);
        }
        catch (TimeoutException)
        {
            await _cts!.CancelAsync();
            await _run;
        }
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync(TimeSpan.Zero);
        _cts?.Dispose();
        _stopClaiming.Dispose();
    }

    private async Task RunAsync(bool stopWhenQueueEmpty, CancellationToken token)
    {
        var inFlight = new List<Task>();
        try
        {
            var delay = _startDelayTo > _startDelayFrom
                ? TimeSpan.FromTicks(Random.Shared.NextInt64(_startDelayFrom.Ticks, _startDelayTo.Ticks))
                : _startDelayFrom;
            if (delay > TimeSpan.Zero)
                await Task.Delay(delay, token);

            while (!_stopClaiming.IsCancellationRequested && !token.IsCancellationRequested)
            {
                var free = _maxConcurrentTasks - inFlight.Count;
                var claimed = free > 0
                    ? await _store.ClaimBatchAsync(_queueId, _workerId, Math.Min(free, _maxClaimItems), _workerTimeout, token)
                    : [];
                inFlight.AddRange(claimed.Select(item => ProcessItemAsync(item, token)));

                // Claims again at once while slots are free and the queue still gives items.
                if (claimed.Count > 0 && inFlight.Count < _maxConcurrentTasks)
                    continue;

                if (inFlight.Count == 0)
                {
                    if (stopWhenQueueEmpty)
                        break;
                    await Task.Delay(PollDelay, token);
                    continue;
                }

                inFlight.Remove(await Task.WhenAny(inFlight));
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            _logger.LogInformation("Worker {WorkerId} on queue {QueueId} of tenant {Tenant} was stopped",
                _workerId, _queueId, _appTenantInfo.Identifier);
        }

        await Task.WhenAll(inFlight);
    }

    private async Task ProcessItemAsync(CommonQueueItem item, CancellationToken token)
    {
        object? payload = null;
        CommonQueueItemProcessorResponse? response = null;
        Exception? error = null;
        try
        {
            payload = _payloadTypeRegistry.Deserialize(item.PayloadTypeName, item.Payload);

            using var itemCts = CancellationTokenSource.CreateLinkedTokenSource([token, .. CancelTokens(item)]);
            var processors = _scopeProv.GetServices<ICommonQueueItemProcessor>()
                .Where(p => p.CanProcess(_queueId, _contextService, item, payload))
                .ToList();
            if (processors.Count == 0)
                throw new NotSupportedException($"No ICommonQueueItemProcessor processes payload type '{item.PayloadTypeName}'.");

            foreach (var processor in processors)
                response = await processor.ProcessAsync(_queueId, _workerId, _contextService, item, payload, itemCts.Token);
        }
        catch (CommonQueueItemProcessingException ex) when (ex.QueueItemState == CommonQueueItemState.Canceled)
        {
            _logger.LogInformation("Item {ItemId} was canceled before processing", item.Id);
            return;
        }
        catch (Exception ex)
        {
            error = ex;
        }

        try
        {
            // The attempt is written even when this worker is stopping, so no token is passed.
            if (error is null)
            {
                await _store.CompleteAsync(item.Id, _workerId, item.LockId!,
                    AttemptProperties(response?.Payload ?? payload), CancellationToken.None);
                ItemProcessed?.Invoke(this, new CommonQueueItemProcessedEventArgs(item, payload!));
            }
            else
            {
                await _store.FailAsync(item.Id, _workerId, item.LockId!, error.Message,
                    AttemptProperties(payload), CancellationToken.None);
                ItemFailed?.Invoke(this, new CommonQueueItemFailedEventArgs(item, payload ?? item.Payload, error));
            }
        }
        catch (InvalidOperationException ex)
        {
            // The item was canceled, or recovered and claimed again, while this worker held it.
            _logger.LogWarning(ex, "Worker {WorkerId} no longer holds item {ItemId}", _workerId, item.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Worker {WorkerId} could not record the outcome of item {ItemId}", _workerId, item.Id);
        }
    }

    /// <summary>
    /// The tokens under the ids the store signals when it cancels the item's root, queue or parent.
    /// </summary>
    private IEnumerable<CancellationToken> CancelTokens(CommonQueueItem item)
    {
        var ids = new List<string> { $"common-queue:{_appTenantInfo.Id}:root-queue:{item.RootQueueId}", $"common-queue:{_appTenantInfo.Id}:queue:{item.QueueId}" };
        if (item.ParentQueueId is not null)
            ids.Add($"common-queue:{_appTenantInfo.Id}:parent-queue:{item.RootQueueId}:{item.ParentQueueId}");
        return ids.Select(id => new DistributedProcessCancellationToken(id).GetOrCreateProcessCancellation(_scopeProv).Token);
    }

    private static Dictionary<string, object>? AttemptProperties(object? payload)
        => (payload as IHasCommonQueueItemAttemptProperties)?.GetAttemptProperties();
}
