/*
 * Tests the per-tenant background service: one run per tenant, each in that tenant's scope, with
 * retries. The Worker records which tenant each run sees and fails once for beta. The test
 * configures one retry and runs the worker to completion without starting the host.
 */
using System.Collections.Concurrent;
using BuildingBlocks.Core;
using BuildingBlocks.LordezoTenants.Models;
using BuildingBlocks.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Xunit;

namespace BuildingBlocks.Tests.Tenants;

public class TenantsBackgroundServiceTests
{
    public class Worker(IServiceScopeFactory factory, ILogger<Worker> logger, IOptionsMonitor<TenantsBackgroundServiceOptions<Worker>> options)
        : AbstractTenantsBackgroundService<Worker, TenantsBackgroundServiceOptions<Worker>>(factory, logger, options)
    {
        /// <summary>
        /// Runs happen in parallel, hence a concurrent queue.
        /// </summary>
        public readonly ConcurrentQueue<string> Runs = new();

        // Each run records the tenant its scope sees; beta fails on its first run.
        protected override Task TenantScopedStartAsync(AsyncServiceScope scope, ApplicationTenantInfo tenant, CancellationToken cancellationToken)
        {
            var id = scope.ServiceProvider.GetRequiredService<ICurrentTenantAndUserProvider>().GetCurrentTenantId();
            Runs.Enqueue(id);
            // The count includes the run just enqueued, so it equals 1 only on beta's first run.
            return id == "id-b" && Runs.Count(r => r == id) == 1 ? throw new InvalidOperationException("first run") : Task.CompletedTask;
        }
    }

    [Fact(Timeout = 20000)]
    public async Task Runs_its_work_once_per_tenant_in_that_tenants_scope_retrying_a_failure()
    {
        var builder = TenantsHost.Builder();
        builder.Services.AddHostedService<Worker>();
        builder.Services.Configure<TenantsBackgroundServiceOptions<Worker>>(o =>
            (o.WithSharedTenant, o.MaxParallelism, o.TenantMaxRetryAttempts, o.TenantRetryDelayFromMilliseconds) = (true, 2, 1, 1));
        await using var app = builder.Build();
        // Takes the same Worker instance the host registered. The host is never started, so only
        // this worker runs.
        var worker = app.Services.GetServices<IHostedService>().OfType<Worker>().Single();

        await worker.StartAsync(CancellationToken.None);
        // ExecuteTask completes once every tenant has been processed.
        await worker.ExecuteTask!;

        // Beta appears twice: the failed run and its retry. Order() removes the nondeterministic
        // order from parallel runs.
        Assert.Equal(["id-a", "id-b", "id-b", "id-c", "shared"], worker.Runs.Order());
    }
}
