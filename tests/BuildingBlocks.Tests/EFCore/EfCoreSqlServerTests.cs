/*
 * Tests the SQL Server setup of AddCustomDbContext. Covered are the registrations it makes, the
 * translation of the custom group aggregates into SQL functions (directly and through the query
 * pipeline), and the rename handling of the migrations SQL generator. Also covered are the
 * per-tenant schema model with its history table transfer, and the design-time factory. Most tests
 * share one static provider and render SQL with ToQueryString or Generate. The tenant-schema test
 * builds its own provider with FakeServer added as an interceptor, which records the batches sent.
 */
using System.Data.Common;
using BuildingBlocks.Abstractions.Events;
using BuildingBlocks.Abstractions.Persistence;
using BuildingBlocks.CommonLinq.V1.CommonLinqQueryPipeline;
using BuildingBlocks.Core;
using BuildingBlocks.EFCore;
using BuildingBlocks.EFCore.Design;
using BuildingBlocks.EFCore.Interceptors;
using BuildingBlocks.LordezoTenants;
using BuildingBlocks.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace BuildingBlocks.Tests.EFCore;

// The SQL Server provider without a server: SQL text, scripts and, for the schema transfer, commands
// answered by an interceptor. Nothing connects.
public class EfCoreSqlServerTests
{
    /// <summary>
    /// The provider is static and shared by the tests that use it. Each test opens its own scope to
    /// resolve the scoped ShopDb.
    /// </summary>
    private static readonly ServiceProvider Shop = EfCoreFixture.Services()
        .AddCustomDbContext<ShopDb>().AddCustomDataSeeders(typeof(ShopDb).Assembly).BuildServiceProvider();

    [Fact]
    public void AddCustomDbContext_registers_a_sql_server_context_its_aliases_interceptors_seeders_and_migration_service()
    {
        using var scope = Shop.CreateScope();
        var sp = scope.ServiceProvider;
        var db = sp.GetRequiredService<ShopDb>();
        // IDbContext, IDbFacadeResolver and IDomainEventContext must each give back the same
        // scoped ShopDb instance, not a new context.
        Assert.All(new object[] { sp.GetRequiredService<IDbContext>(), sp.GetRequiredService<IDbFacadeResolver>(), sp.GetRequiredService<IDomainEventContext>() },
            alias => Assert.Same(db, alias));
        Assert.True(db.Database.IsSqlServer());
        Assert.Contains("Catalog=shop_orders;", db.Database.GetConnectionString());
        var interceptors = db.GetService<IDbContextOptions>().FindExtension<CoreOptionsExtension>()!.Interceptors!;
        // The sequence check also fixes the order: the domain-events interceptor comes before the
        // audit interceptor.
        Assert.Equal([typeof(AggregatesDomainEventsStorageInterceptor), typeof(AuditInterceptor)], interceptors.Select(i => i.GetType()));
        Assert.IsType<AggregatesDomainEventsRequestStorage>(sp.GetRequiredService<IDomainEventsAccessor>());
        Assert.IsType<ItemsSeeder>(Assert.Single(sp.GetServices<IDataSeeder>()));
        // The hosted migration service and IAppLock are looked up on the root provider, not the
        // scope.
        Assert.Single(Shop.GetServices<IHostedService>().OfType<MigrationAndSeedDatabaseHostedService<ShopDb>>());
        Assert.NotNull(Shop.GetService<IAppLock>());
    }

    [Fact]
    public void Group_aggregates_become_sql_server_functions_but_not_over_a_filtered_group()
    {
        using var scope = Shop.CreateScope();
        var items = scope.ServiceProvider.GetRequiredService<ShopDb>().Items;
        // ToQueryString only renders the SQL; the query is never run.
        var sql = items.GroupBy(i => i.Code).Select(g => new
        {
            g.Key,
            S = AppDbContextBase.StDev(g.Select(x => x.Val)),
            V = AppDbContextBase.VarP(g.Select(x => x.Val)),
            C = AppDbContextBase.ChecksumAgg(g.Select(x => x.Qty)),
            N = AppDbContextBase.StringAgg(g.Select(x => x.Name), ", "),
        }).ToQueryString();
        Assert.Contains("STDEV([i].[Val])", sql);
        Assert.Contains("VARP([i].[Val])", sql);
        Assert.Contains("CHECKSUM_AGG([i].[Qty])", sql);
        Assert.Contains("STRING_AGG([i].[Name], N', ')", sql);
        // A filtered group is not folded into STDEV over every row: EF is left to bring the rows back.
        Assert.DoesNotContain("STDEV", items.GroupBy(i => i.Code)
            .Select(g => new { g.Key, S = AppDbContextBase.StDev(g.Where(x => x.Qty > 1).Select(x => x.Val)) }).ToQueryString());
    }

    [Fact]
    public async Task Pipeline_group_with_the_ef_only_aggregates_becomes_sql_server_functions()
    {
        using var scope = Shop.CreateScope();
        var pipelineServices = Linq.Linq.Services();
        // Each aggregate's alias is its op name. The separator is the one that appears in
        // STRING_AGG below.
        QueryAggregateField Agg(string op, string field) => new() { Op = op, Field = field, As = op, Separator = "; " };
        var definition = new CommonLinqQueryPipelineBuilder().Source("i", "items")
            .Group("i", ["Code"], [Agg("StDev", "Val"), Agg("VarP", "Qty"), Agg("ChecksumAgg", "Qty"), Agg("StringAgg", "Name")]).Build();
        // Maps the pipeline source "items" to Item and targets Entity Framework, the target for
        // which these aggregates are expected to become SQL functions.
        var context = new Linq.BuildContext(new Dictionary<string, CommonLinqQueryPipelineSource> { ["items"] = new(typeof(Item)) },
            pipelineServices, CommonLinqQueryPipelineTarget.EntityFramework);

        var result = await pipelineServices.GetRequiredService<ICommonLinqQueryPipeline>().BuildExpressionAsync(definition, context);
        var sql = result.Execute([], scope.ServiceProvider.GetRequiredService<ShopDb>().Items).ToQueryString();
        Assert.Contains("STDEV([i].[Val])", sql);
        // VarP is taken over the integer Qty, so the SQL casts it to float, while StDev over Val
        // needs no cast.
        Assert.Contains("VARP(CAST([i].[Qty] AS float))", sql);
        Assert.Contains("CHECKSUM_AGG([i].[Qty])", sql);
        Assert.Contains("STRING_AGG([i].[Name], N'; ')", sql);
    }

    [Fact]
    public void Migrations_sql_drops_no_op_renames_and_transfers_a_schema_change()
    {
        using var scope = Shop.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ShopDb>();
        // The first operation renames T to itself into dbo, and the second moves T from schema a
        // to b. Only one command is expected, the ALTER SCHEMA TRANSFER for the move. The
        // design-time model is passed because Generate takes a model.
        var commands = db.GetService<IMigrationsSqlGenerator>().Generate(
        [
            new RenameTableOperation { Name = "T", NewName = "T", NewSchema = "dbo" },
            new RenameTableOperation { Name = "T", Schema = "a", NewName = "T", NewSchema = "b" },
        ], db.GetService<IDesignTimeModel>().Model);
        Assert.Equal("ALTER SCHEMA [b] TRANSFER [a].[T];", Assert.Single(commands).CommandText.Trim());
    }

    /// <summary>
    /// Opening a connection is suppressed, every non-query reports -1 rows, and every scalar query
    /// returns DBNull. Only non-queries with parameters are recorded.
    /// </summary>
    private class FakeServer : DbCommandInterceptor, IDbConnectionInterceptor
    {
        public List<(string Sql, object?[] Args)> Batches { get; } = [];
        public InterceptionResult ConnectionOpening(DbConnection c, ConnectionEventData e, InterceptionResult r) => InterceptionResult.Suppress();
        public ValueTask<InterceptionResult> ConnectionOpeningAsync(DbConnection c, ConnectionEventData e, InterceptionResult r, CancellationToken ct = default)
            => ValueTask.FromResult(InterceptionResult.Suppress());
        public override ValueTask<InterceptionResult<int>> NonQueryExecutingAsync(DbCommand c, CommandEventData e, InterceptionResult<int> r, CancellationToken ct = default)
        {
            if (c.Parameters.Count > 0) // the batches, not the existence probes
                Batches.Add((c.CommandText, c.Parameters.Cast<DbParameter>().Select(p => p.Value).ToArray()));
            return ValueTask.FromResult(InterceptionResult<int>.SuppressWithResult(-1));
        }
        public override ValueTask<InterceptionResult<object>> ScalarExecutingAsync(DbCommand c, CommandEventData e, InterceptionResult<object> r, CancellationToken ct = default)
            => ValueTask.FromResult(InterceptionResult<object>.SuppressWithResult(DBNull.Value));
    }

    [Fact]
    public async Task Tenant_schemas_key_the_model_cache_and_migration_moves_the_history_table_into_the_tenant_schema()
    {
        var server = new FakeServer();
        // EnableTransferSchema is set to true for this provider. FakeServer is added through the
        // options callback so every ShopDb command reaches it.
        await using var sp = EfCoreFixture.Services(("ServiceDbOptions:EnableTransferSchema", "true"))
            .AddCustomDbContext<TenantSchemaDb>((o, _) => o.AddInterceptors(server)).BuildServiceProvider();

        // Each call opens a new tenant scope, resolves a new context and migrates it. The returned
        // context keeps the scope's model for the assertions.
        async Task<TenantSchemaDb> Migrate(string tenantId)
        {
            var tenant = EfCoreFixture.Tenant(tenantId);
            var scope = sp.CreateTenantAsyncScope(tenant);
            var db = scope.ServiceProvider.GetRequiredService<TenantSchemaDb>();
            await scope.ServiceProvider.__MigrateAsync(tenant, db, true);
            return db;
        }

        // The tuple's parts run left to right, so t1 is migrated twice and then t2.
        var (t1, t1Again, t2) = (await Migrate("t1"), await Migrate("t1"), await Migrate("t2"));
        // The same model for t1 twice, but a different one for t2 with default schema "t2", shows
        // that the tenant schema is part of the model cache key.
        Assert.Same(t1.Model, t1Again.Model);
        Assert.NotSame(t1.Model, t2.Model);
        Assert.Equal("t2", t2.Model.GetDefaultSchema());

        var transfer = server.Batches[0];
        Assert.Contains("'ALTER SCHEMA ' + QUOTENAME(@newSchema) + ' TRANSFER ' + QUOTENAME(@oldSchema)", transfer.Sql);
        // The first batch moves __EFMigrationsHistory from dbo into t1. The schemas and the table
        // reach the SQL as parameters, not as text.
        Assert.Equal(["t1", "dbo", "__EFMigrationsHistory"], transfer.Args);
        Assert.Equal(3, server.Batches.Count);

        // Migrating a tenant named dbo adds no batch, so the count stays at 3.
        await Migrate("dbo");
        Assert.Equal(3, server.Batches.Count);
    }

    /// <summary>
    /// Makes the protected GetServiceCollection reachable from the test.
    /// </summary>
    private class ShopDesignTimeFactory : AbstractDesignTimeDbContextFactory<ShopDb>
    {
        public IServiceProvider Provider() => GetServiceCollection().BuildServiceProvider();
    }

    [Fact]
    public async Task Design_time_factory_makes_the_context_and_lists_the_shared_tenant_with_the_development_ones()
    {
        var factory = new ShopDesignTimeFactory();
        Assert.IsType<ShopDb>(factory.CreateDbContext(["--tenant", "t1"]));
        var tenants = await factory.Provider().GetRequiredService<ILordezoTenantsService>().GetAllAsync();
        // Ordinal order puts a leading digit before '_' and '_' before lowercase letters, which
        // gives the order of the three ids.
        Assert.Equal(["414aac6b-93b3-4c66-9fc7-907ecf4c4b0c", "__SANEDTENANTID__", "shared"], tenants.Select(t => t.Id).Order(StringComparer.Ordinal));
    }
}
