using System;
using System.Collections.Concurrent;
using BuildingBlocks.EFCore;
using BuildingBlocks.LordezoTenants;
using BuildingBlocks.LordezoTenants.Models;
using BuildingBlocks.Web;
using System.Linq.Expressions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace BuildingBlocks.Core;

/// <summary>
/// A distinct closed type per background service, so each can have its own options registration.
/// </summary>
public class TenantsBackgroundServiceOptions<TBackgroundService> : TenantsBackgroundServiceOptions
{
}

public class TenantsBackgroundServiceOptions
{
    public int MaxParallelism { get; set; }
    public int? TenantMaxRetryAttempts { get; set; }
    public int TenantRetryDelayFromMilliseconds { get; set; }
    public bool WithSharedTenant { get; set; }
    public bool WithAppMasterTenant { get; set; }
    public bool WithEnableLoop { get; set; }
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

    /// <summary>
    /// CurrentValue is read on every access, so reloaded configuration takes effect without a
    /// restart.
    /// </summary>
    protected override bool EnableLoop => _options.CurrentValue.WithEnableLoop;

    /// <summary>
    /// Zero or negative keeps the base delay; for example, 500 gives 0.5 seconds.
    /// </summary>
    protected override TimeSpan LoopDelay => _options.CurrentValue.LoopDelayFromMilliseconds > 0
        ? TimeSpan.FromMilliseconds(_options.CurrentValue.LoopDelayFromMilliseconds)
        : base.LoopDelay;

    /// <summary>
    /// Clamped to at least 1; for example, 0 or -3 gives 1.
    /// </summary>
    protected override int MaxParallelism => Math.Max(_options.CurrentValue.MaxParallelism, 1);
    /// <summary>
    /// Null or negative means 0 retries.
    /// </summary>
    protected override int TenantMaxRetryAttempts => Math.Max(_options.CurrentValue.TenantMaxRetryAttempts ?? 0, 0);

    /// <summary>
    /// Zero or negative falls back to the base retry delay.
    /// </summary>
    protected override TimeSpan TenantRetryDelay => _options.CurrentValue.TenantRetryDelayFromMilliseconds > 0
        ? TimeSpan.FromMilliseconds(_options.CurrentValue.TenantRetryDelayFromMilliseconds)
        : base.TenantRetryDelay;
}
