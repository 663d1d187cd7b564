using BuildingBlocks.Core;

namespace BuildingBlocks.CommonQueueStores;

/// <summary>
/// Settings of one queue worker hosted service, bound from its configuration section over the
/// defaults AddHostedQueueWorkerService sets.
/// </summary>
public class CommonQueueWorkerSettings<TBackgroundService> : TenantsBackgroundServiceOptions<TBackgroundService>
{
    public int QueueMaxConcurrentTasksPerTenant { get; set; }
    public int QueueMaxClaimItemsPerTenant { get; set; }
    public int QueueMaxItemRetry { get; set; }
    public bool QueueEnableRetry { get; set; }
    public bool QueueEnableRecover { get; set; }
    public int QueueRecoverExpiredLocksInSeconds { get; set; }
}
