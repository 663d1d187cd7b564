/*
 * Runs the EF Core building blocks end to end against real SQLite files kept in a temporary
 * directory per test. Provider builds a container the way a host would, then points the library's
 * context registration at one SQLite file per tenant and wires MediatR with the transaction
 * behaviour and a recording event dispatcher. Rows reads a tenant's file over a raw connection,
 * outside EF, so the assertions check what was actually written to disk rather than what a tracked
 * context holds.
 */
using System.Net;
using BuildingBlocks.Abstractions.Events;
using BuildingBlocks.Core;
using BuildingBlocks.EFCore;
using BuildingBlocks.Exceptions;
using BuildingBlocks.Web;
using MediatR;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace BuildingBlocks.Tests.EFCore;

// Behaviour on SQLite: AddCustomDbContext's registrations with the context's provider swapped.
public class EfCoreSqliteTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance of the class for each test, so each test gets its own directory
    /// and tenant files are not shared between tests.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("bb-efcore-").FullName;

    public void Dispose()
    {
        // Pooled SQLite connections keep their files open after disposal, so the pools are cleared
        // first to let the recursive delete remove the database files.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// UseSqlite has to come after AddCustomDbContext, because it takes out the options
    /// configurations that call registered. RecordingDispatcher is registered once as a singleton
    /// and exposed again as IEventDispatcher, so the test reads the same instance the pipeline
    /// dispatched to.
    /// </summary>
    private ServiceProvider Provider(params (string, string?)[] settings) => EfCoreFixture.Services(settings)
        .AddCustomDbContext<ShopDb>().UseSqlite<ShopDb>(_dir).AddCustomDataSeeders(typeof(ShopDb).Assembly)
        .AddSingleton<RecordingDispatcher>().AddSingleton<IEventDispatcher>(sp => sp.GetRequiredService<RecordingDispatcher>())
        .AddMediatR(c => c.RegisterServicesFromAssemblyContaining<AddItem>().AddOpenBehavior(typeof(EfTxV2Behavior<,>)))
        .BuildServiceProvider();

    /// <summary>
    /// Opens a fresh connection on the tenant's file and turns each row into its column values
    /// joined by '|'. For example, the row (Delta, u1) becomes "Delta|u1", so rows with several
    /// columns compare as single strings.
    /// </summary>
    private List<string> Rows(string tenant, string sql)
    {
        using var connection = new SqliteConnection($"Data Source={Path.Combine(_dir, tenant + ".db")}");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        using var reader = command.ExecuteReader();
        var rows = new List<string>();
        while (reader.Read()) rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue)));
        return rows;
    }

    [Fact]
    public async Task Hosted_service_migrates_and_seeds_every_tenant_and_the_shared_one_then_opens_the_startup_gate()
    {
        await using var sp = Provider(("ServiceDbOptions:EnableShared", "true"));
        var service = sp.GetServices<IHostedService>().OfType<MigrationAndSeedDatabaseHostedService<ShopDb>>().Single();
        await service.StartAsync(CancellationToken.None);
        // StartAsync returns once the background work has started. Waiting on ExecuteTask with a
        // timeout holds the assertions until migration and seeding finish, and fails the test
        // instead of letting it hang.
        await service.ExecuteTask!.WaitAsync(TimeSpan.FromSeconds(60));
        Assert.True(StartupGate.Completed.IsCompleted);

        foreach (var tenant in new[] { "t1", "t2", "shared" })
        {
            // Each database should hold the one migration exactly once and the three seeded items
            // in insertion order.
            Assert.Equal(["20260101000000_Init"], Rows(tenant, "SELECT MigrationId FROM __EFMigrationsHistory"));
            Assert.Equal(["Alpha", "Beta", "Gamma"], Rows(tenant, "SELECT Name FROM Items ORDER BY Id"));
        }
    }

    [Fact]
    public async Task On_demand_migration_of_all_tenants_blocks_until_each_is_migrated_and_seeded()
    {
        await using var sp = Provider();
        // With useBackgroundService false, the files are already migrated and seeded when this
        // call returns, so they can be read straight away.
        new ApplicationBuilder(sp).UseCustomMigrationsWithSeederForAllTenant<ShopDb>(useBackgroundService: false);
        foreach (var tenant in new[] { "t1", "t2" })
            Assert.Equal(["Alpha", "Beta", "Gamma"], Rows(tenant, "SELECT Name FROM Items ORDER BY Id"));
    }

    [Fact]
    public async Task Follow_up_commands_run_in_order_past_a_failing_one()
    {
        var ran = new List<int>();
        var pipe = new NulledAdditionalTxPipeContext();
        pipe.AddCommand(() => { ran.Add(1); return Task.FromResult(1); });
        pipe.AddCommand<int>(() => throw new InvalidOperationException());
        pipe.AddCommand(() => { ran.Add(3); return Task.FromResult(3); });
        // The second command throws, yet ApplyAllAsync completes without throwing, and the third
        // command still runs after the first.
        await pipe.ApplyAllAsync(CancellationToken.None);
        Assert.Equal([1, 3], ran);
    }

    [Fact]
    public async Task Transaction_behavior_commits_with_audit_and_events_and_rolls_back_a_failing_nested_command()
    {
        await using var sp = Provider();
        var tenant = EfCoreFixture.Tenant("tx");
        // The tx tenant is not in the configured list, so its schema is created here in a scope of
        // its own before any command is sent.
        await using (var scope = sp.CreateTenantAsyncScope(tenant))
            await scope.ServiceProvider.GetRequiredService<ShopDb>().Database.MigrateAsync();

        async Task Send(AddItem command)
        {
            // Each send opens a new tenant scope with user u1, and the audit step writes that user
            // into CreatedBy.
            await using var scope = sp.CreateTenantAsyncScope(tenant, userId: "u1");
            await scope.ServiceProvider.GetRequiredService<ISender>().Send(command);
        }

        await Send(new AddItem("Delta"));
        Assert.Equal(["Delta|u1"], Rows("tx", "SELECT Name, CreatedBy FROM Items"));
        Assert.Equal([new ItemAdded("Delta")], sp.GetRequiredService<RecordingDispatcher>().Sent);

        // Nested makes the handler send an inner AddItem with Fail set while the outer one is
        // still running. The caller sees a CustomException carrying 409 and code 7, and the
        // original "boom" message sits two InnerException levels down.
        var error = await Assert.ThrowsAsync<CustomException>(() => Send(new AddItem("Epsilon", Nested: true)));
        Assert.Equal((HttpStatusCode.Conflict, 7), (error.StatusCode, error.Code));
        Assert.Equal("boom", error.InnerException!.InnerException!.Message);
        // Neither Epsilon nor Epsilon-inner was persisted, so the failure rolled back the outer
        // command's work and Delta is still the only row.
        Assert.Equal(["Delta|u1"], Rows("tx", "SELECT Name, CreatedBy FROM Items"));
    }
}
