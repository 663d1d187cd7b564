/*
 * Runs a per-tenant job over the tenants from the tenant service, each tenant in its own tenant
 * service scope, with bounded parallelism, optional per-tenant retries and an optional repeat
 * loop. ExecuteAsync waits the start delay and then calls InternalStartAsync. InternalStartAsync
 * fetches and adjusts the tenant list and fans out RunTenantAsync, which calls the derived
 * TenantScopedStartAsync. The generic subclass feeds the settings from an IOptionsMonitor. The
 * shared-tenant, master-tenant, throw and start-delay values are read once at construction. Loop,
 * loop delay, parallelism and retry values are read again on every access, so changed options take
 * effect on the next pass.
 */
using System;
using System.Collections.Concurrent;
using BuildingBlocks.EFCore;
using BuildingBlocks.LordezoTenants;
using BuildingBlocks.LordezoTenants.Models;
using BuildingBlocks.Web;
using System.Linq.Expressions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace BuildingBlocks.Core;

/// <summary>
/// Empty subclass whose type argument gives each background service type its own distinct options
/// type.
/// </summary>
public class TenantsBackgroundServiceOptions<TBackgroundService> : TenantsBackgroundServiceOptions
{
}

public class TenantsBackgroundServiceOptions
{
    /// <summary>
    /// The generic service raises values below 1 to 1, so 0 or a negative number runs tenants one
    /// at a time.
    /// </summary>
    public int MaxParallelism { get; set; }
    /// <summary>
    /// Number of extra tries after the first failure; null or negative means no retry, and 2 gives
    /// up to three runs per tenant.
    /// </summary>
    public int? TenantMaxRetryAttempts { get; set; }
    /// <summary>
    /// Zero or negative falls back to the base retry delay of 5 seconds.
    /// </summary>
    public int TenantRetryDelayFromMilliseconds { get; set; }
    public bool WithSharedTenant { get; set; }
    public bool WithAppMasterTenant { get; set; }
    public bool WithEnableLoop { get; set; }
    /// <summary>
    /// Zero or negative falls back to the base loop delay, one minute unless a constructor argument
    /// set it.
    /// </summary>
    public int LoopDelayFromMilliseconds { get; set; }
    public bool ThrowIfErrorTenant { get; set; }
    public int StartDelayFromMilliseconds { get; set; }
}

public abstract class
    AbstractTenantsBackgroundService<TBackgroundService, TOptions> : AbstractTenantsBackgroundService
    where TBackgroundService : AbstractTenantsBackgroundService
    where TOptions : TenantsBackgroundServiceOptions
{
    private IOptionsMonitor<TOptions> _options;

    protected AbstractTenantsBackgroundService(IServiceScopeFactory serviceScopeFactory, ILogger logger, IOptionsMonitor<TOptions> options)
        : base(serviceScopeFactory, logger, options.CurrentValue.WithSharedTenant, options.CurrentValue.WithAppMasterTenant,
            throwIfError: options.CurrentValue.ThrowIfErrorTenant,
            startDelay: TimeSpan.FromMilliseconds(options.CurrentValue.StartDelayFromMilliseconds))
    {
        _options = options;
    }

    /// <summary>
    /// The base _enableLoop is never set through this constructor, so looping depends only on the
    /// current option value.
    /// </summary>
    protected override bool EnableLoop => _options.CurrentValue.WithEnableLoop;

    protected override TimeSpan LoopDelay => _options.CurrentValue.LoopDelayFromMilliseconds > 0
        ? TimeSpan.FromMilliseconds(_options.CurrentValue.LoopDelayFromMilliseconds)
        : base.LoopDelay;

    /// <summary>
    /// Clamped because ParallelOptions rejects 0 and treats -1 as unlimited; both 0 and -1 become 1
    /// here.
    /// </summary>
    protected override int MaxParallelism => Math.Max(_options.CurrentValue.MaxParallelism, 1);
    protected override int TenantMaxRetryAttempts => Math.Max(_options.CurrentValue.TenantMaxRetryAttempts ?? 0, 0);

    protected override TimeSpan TenantRetryDelay => _options.CurrentValue.TenantRetryDelayFromMilliseconds > 0
        ? TimeSpan.FromMilliseconds(_options.CurrentValue.TenantRetryDelayFromMilliseconds)
        : base.TenantRetryDelay;
}

/// <summary>
/// Runs TenantScopedStartAsync once per tenant of the catalogue, each in its own tenant scope, at
/// most MaxParallelism at once; with EnableLoop, again after each LoopDelay until stopped.
/// </summary>
public abstract class AbstractTenantsBackgroundService : BackgroundService
{
    /// <summary>
    /// Any tenant whose Id equals this, compared case-insensitively, is dropped from each pass
    /// unless withAppMasterTenant is set.
    /// </summary>
    private const string AppMasterTenantId = "AAAAAAAA-AAAA-AAAA-AAAA-AAAAAAAAAAAA";

    protected readonly IServiceScopeFactory _serviceScopeFactory;
    protected readonly ILogger _logger;
    private readonly bool _withSharedTenant;
    private readonly bool _withAppMasterTenant;
    private readonly bool _enableLoop;
    private readonly TimeSpan _loopDelay;
    private readonly bool _throwIfError;
    private readonly TimeSpan _startDelay;

    protected AbstractTenantsBackgroundService(IServiceScopeFactory serviceScopeFactory, ILogger logger, bool withSharedTenant, bool withAppMasterTenant,
        bool enableLoop = false, TimeSpan? loopDelay = null, bool throwIfError = false, TimeSpan? startDelay = null)
    {
        _serviceScopeFactory = serviceScopeFactory;
        _logger = logger;
        _withSharedTenant = withSharedTenant;
        _withAppMasterTenant = withAppMasterTenant;
        _enableLoop = enableLoop;
        // When callers pass null, passes are one minute apart and there is no start delay.
        _loopDelay = loopDelay ?? TimeSpan.FromMinutes(1);
        _throwIfError = throwIfError;
        _startDelay = startDelay ?? TimeSpan.Zero;
    }

    /// <summary>
    /// These are the base defaults: sequential runs, no retries and 5 seconds between retries; the
    /// generic subclass overrides each of them from options.
    /// </summary>
    protected virtual int MaxParallelism => 1;
    protected virtual bool EnableLoop => _enableLoop;
    protected virtual TimeSpan LoopDelay => _loopDelay;
    protected virtual int TenantMaxRetryAttempts => 0;
    protected virtual TimeSpan TenantRetryDelay => TimeSpan.FromSeconds(5);

    protected abstract Task TenantScopedStartAsync(AsyncServiceScope scope, ApplicationTenantInfo tenant, CancellationToken cancellationToken);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Task.Delay with the stopping token throws if the host stops during this wait, so no
        // tenant pass begins.
        if (_startDelay > TimeSpan.Zero)
            await Task.Delay(_startDelay, stoppingToken);
        await InternalStartAsync(stoppingToken);
    }

    protected virtual async Task InternalStartAsync(CancellationToken stoppingToken)
    {
        while (true)
        {
            List<ApplicationTenantInfo> tenants;
            // The tenant list comes from a short-lived scope that is disposed before fan-out, and
            // it is fetched again on every loop pass.
            await using (var scope = _serviceScopeFactory.CreateAsyncScope())
                tenants = (await scope.ServiceProvider.GetRequiredService<ILordezoTenantsService>().GetAllAsync()).ToList();
            // The shared tenant is appended before the master-tenant filter runs.
            if (_withSharedTenant)
                tenants.Add(ApplicationTenantInfo.CreateDefaultSharedInstance());
            if (!_withAppMasterTenant)
                tenants.RemoveAll(t => string.Equals(t.Id, AppMasterTenantId, StringComparison.OrdinalIgnoreCase));

            // An exception escaping RunTenantAsync, such as the rethrow when _throwIfError is set,
            // stops further tenants from starting and is rethrown from this await.
            await Parallel.ForEachAsync(tenants, new ParallelOptions { MaxDegreeOfParallelism = MaxParallelism, CancellationToken = stoppingToken },
                (tenant, ct) => new ValueTask(RunTenantAsync(tenant, ct)));

            // Every tenant of the pass finishes before this check, so LoopDelay is counted from
            // the end of the slowest tenant.
            if (!EnableLoop || stoppingToken.IsCancellationRequested)
                return;
            await Task.Delay(LoopDelay, stoppingToken);
        }
    }

    private async Task RunTenantAsync(ApplicationTenantInfo tenant, CancellationToken cancellationToken)
    {
        // Attempt counts from 0. With TenantMaxRetryAttempts = 2, failures at attempts 0 and 1 are
        // logged as warnings and retried after TenantRetryDelay, and a failure at attempt 2
        // reaches the error handler.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                // Each attempt gets a fresh tenant scope, so the scoped services of a failed
                // attempt are disposed before the retry.
                await using var scope = new AsyncServiceScope(_serviceScopeFactory.CreateTenantScope(tenant));
                await TenantScopedStartAsync(scope, tenant, cancellationToken);
                return;
            }
            catch (Exception ex) when (attempt < TenantMaxRetryAttempts && !cancellationToken.IsCancellationRequested)
            {
                // Only the message is logged here; the full exception is logged once the retries
                // run out or cancellation has been requested.
                _logger.LogWarning("{Service} tenant {TenantId} failed (attempt {Attempt}): {Msg}", GetType().Name, tenant.Id, attempt + 1, ex.Message);
                await Task.Delay(TenantRetryDelay, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{Service} tenant {TenantId} failed", GetType().Name, tenant.Id);
                // Without _throwIfError the failure is logged and swallowed, so other tenants and
                // later loop passes still run.
                if (_throwIfError)
                    throw;
                return;
            }
        }
    }
}
