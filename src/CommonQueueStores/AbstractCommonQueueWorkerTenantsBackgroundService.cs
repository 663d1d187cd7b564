/*
 * Runs one named queue of an ICommonQueueStore for each tenant, inside the tenant scope the base
 * class supplies. On each tenant pass it can first recover expired locks and retry items, using
 * one statistics snapshot. It then reads the counts again and returns if nothing is pending.
 * Otherwise it builds a CommonQueueWorker whose context holds the tenant and the store, runs it,
 * stops it and disposes it. Every setting is read from the options monitor each time it is used,
 * so a configuration change applies on the next access.
 */
using BuildingBlocks.Core;
using BuildingBlocks.CommonQueueStores.Payload;
using BuildingBlocks.LordezoTenants.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Serilog.Context;

namespace BuildingBlocks.CommonQueueStores;

public abstract class AbstractCommonQueueWorkerTenantsBackgroundService<TBackgroundService>
    : AbstractTenantsBackgroundService<TBackgroundService, CommonQueueWorkerSettings<TBackgroundService>>
    where TBackgroundService : AbstractCommonQueueWorkerTenantsBackgroundService<TBackgroundService>
{
    private IOptionsMonitor<CommonQueueWorkerSettings<TBackgroundService>> _options;
    private string _queueId;

    protected readonly string _workerId;

    /// <summary>
    /// The worker id is new per instance; it becomes LockedByWorker on the items this service claims.
    /// </summary>
    protected AbstractCommonQueueWorkerTenantsBackgroundService(IServiceScopeFactory serviceScopeFactory, ILogger logger,
        IOptionsMonitor<CommonQueueWorkerSettings<TBackgroundService>> options, string queueId)
        : base(serviceScopeFactory, logger, options)
    {
        _options = options;
        _queueId = queueId;
        // Machine name plus a GUID in "N" format (32 hex digits, no dashes), so two instances on
        // one host still get different ids.
        _workerId = $"{Environment.MachineName}-{Guid.NewGuid():N}";
    }

    protected override int MaxParallelism
    {
        get
        {
            // Zero or a negative value means no limit: for example, 0 gives Int32.MaxValue to the
            // base class.
            if (_options.CurrentValue.MaxParallelism <= 0)
                return Int32.MaxValue;
            return _options.CurrentValue.MaxParallelism;
        }
    }

    protected virtual string QueueId => _queueId;

    /// <summary>
    /// Clamped to at least 1, so a setting of 0 or below still allows one concurrent task per
    /// tenant.
    /// </summary>
    protected virtual int _maxConcurrentTasksPerTenant => Math.Max(_options.CurrentValue.QueueMaxConcurrentTasksPerTenant, 1);

    /// <summary>
    /// Clamped the same way: a configured 0 claims 1 item per tenant.
    /// </summary>
    protected virtual int _maxClaimItemsPerTenant => Math.Max(_options.CurrentValue.QueueMaxClaimItemsPerTenant, 1);

    protected virtual int _maxRetry
    {
        get
        {
            // A setting of 0 or below falls back to 3 retries.
            if (_options.CurrentValue.QueueMaxItemRetry <= 0)
                return 3;
            return _options.CurrentValue.QueueMaxItemRetry;
        }
    }

    protected virtual bool _enableRetry => _options.CurrentValue.QueueEnableRetry;
    protected virtual bool _enableRecover => _options.CurrentValue.QueueEnableRecover;

    protected virtual TimeSpan? _recoverExpiredLocks
    {
        get
        {
            // Zero or negative seconds disables recovery by returning null; for example, 90 gives
            // a span of 1 minute 30 seconds.
            if (_options.CurrentValue.QueueRecoverExpiredLocksInSeconds <= 0)
                return null;
            return TimeSpan.FromSeconds(_options.CurrentValue.QueueRecoverExpiredLocksInSeconds);
        }
    }

    protected override Boolean EnableLoop => true;

    protected virtual ICommonQueueStore GetCommonQueueStore(IServiceProvider sp)
    {
        return sp.GetRequiredService<ICommonQueueStore>();
    }

    protected override async Task TenantScopedStartAsync(
        AsyncServiceScope scope, ApplicationTenantInfo tenant, CancellationToken cancellationToken
    )
    {
        // Each pushed property is disposed when the method ends, so only log events written during
        // this tenant pass, in this async flow, carry the queue and worker ids.
        using var bgQueueIdProperty = LogContext.PushProperty("BGQueueId", QueueId);
        using var bgWorkerIdProperty = LogContext.PushProperty("BGWorkerId", _workerId);
        using var queueIdProperty = LogContext.PushProperty("QueueId", QueueId);
        using var workerIdProperty = LogContext.PushProperty("WorkerId", _workerId);

        var _sp = scope.ServiceProvider;
        var _store = GetCommonQueueStore(_sp);

        // Statistics are fetched here only when recovery or retry is on, and this single snapshot
        // drives both checks below. The retry check therefore sees Processing as it was before
        // recovery ran.
        if ((_recoverExpiredLocks != null && _recoverExpiredLocks.Value.TotalSeconds > 0) || _enableRetry)
        {
            var queueInfo = await _store.GetStatisticsAsync(QueueId, cancellationToken);

            if (_recoverExpiredLocks != null)
            {
                // The recovery call passes the configured span as the lock expiry.
                if (_recoverExpiredLocks.Value.TotalSeconds > 0 && queueInfo.Processing > 0)
                    await _store.RecoverExpiredLocksAsync(_recoverExpiredLocks.Value, cancellationToken);
            }

            if (_enableRetry)
            {
                // Retry runs only when the snapshot shows no processing and no pending items;
                // otherwise it is skipped for this pass.
                if (queueInfo.Processing == 0 && queueInfo.Pending == 0)
                    await _store.RetryQueueItemsAsync(QueueId, true, _maxRetry, cancellationToken);
            }
        }

        // The counts are read again because the store calls above may change them, so the earlier
        // snapshot is not reused for the pending check.
        var latestQueueInfo = await _store.GetStatisticsAsync(QueueId, cancellationToken);

        if (latestQueueInfo.Pending == 0)
            return;

        // A new context per pass holds the tenant and the store under the "TENANT" and "STORE"
        // keys, which GetCurrentTenant and GetCurrentCommonQueueStore read back.
        var scopedCtx = new ContextService();
        scopedCtx.SetCurrentTenant(tenant);
        scopedCtx.SetCurrentCommonQueueStore(_store);

        // The worker is given a two-hour timeout and no start delay, and its concurrency and claim
        // limits come from the clamped per-tenant settings.
        var taskWorker = new CommonQueueWorker(
            scopeProv: _sp, appTenantInfo: tenant, commonQueueStore: _store,
            contextService: scopedCtx, logger: _sp.GetRequiredService<ILogger<CommonQueueWorker>>(),
            payloadTypeRegistry: _sp.GetRequiredService<CommonQueuePayloadTypeRegistry>(), workerId: _workerId, queueId: QueueId,
            workerTimeout: TimeSpan.FromHours(2), startDelayFrom: TimeSpan.Zero, startDelayTo: TimeSpan.Zero,
            maxConcurrentTasks: _maxConcurrentTasksPerTenant, maxClaimItems: _maxClaimItemsPerTenant
        );

        try
        {
            taskWorker.ItemProcessed += (s, e) =>
            {
                _logger.LogInformation("✅ Completed: [Worker: {Worker}] [Queue: {Queue}] [Item:{Item}]",
                    _workerId, QueueId, e.Item.Id);
            };
            taskWorker.ItemFailed += (s, e) =>
            {
                _logger.LogWarning(e.Exception, "Failed: [Worker: {Worker}] [Queue: {Queue}] [Item:{Item}]",
                    _workerId, QueueId, e.Item.Id);
            };

            // StopAsync with a 3-second timeout is awaited only after StartAsync has returned.
            await taskWorker.StartAsync(false, true, cancellationToken);
            await taskWorker.StopAsync(TimeSpan.FromSeconds(3));
        }
        finally
        {
            // Disposal sits in finally, so it also runs when StartAsync or StopAsync throws or is
            // cancelled.
            if (taskWorker != null)
                await taskWorker.DisposeAsync();
        }
    }
}
