/*
 * Registers a tenant-aware SQL Server DbContext with its options, interceptors, domain-event
 * storage and migration hosting, and runs migrations and data seeding for each tenant. A run flows
 * from __CustomMigrationsWithSeederForAllTenantAsync, which lists the tenants, to
 * __MigrateThenSeedDataForSingleTenantAsync for each one. That method opens a tenant scope and
 * runs __MigrateAsync, then NoSql index creation, then __SeedDataAsync. Each level resolves
 * ServiceDbOptions for the context type, falls back to the untyped options, and uses ThrowIfError
 * to decide whether a logged failure is rethrown. The triple-underscore overloads let callers that
 * hold only a runtime Type reach the generic methods through reflection.
 */
using Ardalis.GuardClauses;
using BuildingBlocks.Abstractions.Events;
using BuildingBlocks.Abstractions.Persistence;
using BuildingBlocks.Core;
using BuildingBlocks.Core.Event;
using BuildingBlocks.EFCore.Events.CommonEfCoreEvents.DomainEvents;
using BuildingBlocks.EFCore.Features;
using BuildingBlocks.EFCore.Interceptors;
using BuildingBlocks.EFCore.Migrations;
using BuildingBlocks.EFCore.PlSqlHelpers;
using BuildingBlocks.EFCore.TranslatorPlugins;
using BuildingBlocks.NoSql;
using BuildingBlocks.Polly;
using BuildingBlocks.LordezoTenants;
using BuildingBlocks.LordezoTenants.Models;
using BuildingBlocks.Web;
using Mapster;
using MediatR;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.SqlServer.Infrastructure.Internal;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace BuildingBlocks.EFCore;

public static class Extensions
{
    /// <summary>
    /// Wires TContext into DI so that each scope gets one context, and the IDbContext,
    /// IDbFacadeResolver and IDomainEventContext views resolve to that same instance. The generic
    /// constraints require TContext to implement every interface these registrations and the custom
    /// model cache key factory rely on.
    /// </summary>
    public static IServiceCollection AddCustomDbContext<
        TContext>(this IServiceCollection services,
        Action<DbContextOptionsBuilder, IServiceProvider>? dbContextBuilder = null,
        Func<IServiceProvider, IEnumerable<IInterceptor>, IEnumerable<IInterceptor>>? interceptorsFunc = null,
        string? optionsSectionName = null)
        where TContext : DbContext, IDbContext, IDbFacadeResolver, IDomainEventContext, IDbContextHasEfCoreCustomModelCacheKey
    {

        // The untyped ServiceDbOptions is registered only once, however many contexts are added,
        // because the migration code falls back to it when the typed options are absent.
        if (services.All(d => d.ServiceType != typeof(ServiceDbOptions)))
            services.AddValidateOptions<ServiceDbOptions>();

        // Per-context options are read from optionsSectionName, or from the "ServiceDbOptions"
        // section when no name is given.
        services.AddValidateOptions<ServiceDbOptions<TContext>>(optionsSectionName ?? "ServiceDbOptions");

        // This callback runs each time options are built for a scope rather than once at
        // registration, so the connection string and interceptors are computed fresh for every
        // context instance.
        services.AddDbContext<TContext>((sp, options) =>
            {
                var loggerFactory = sp.GetRequiredService<ILoggerFactory>();
                options.UseLoggerFactory(loggerFactory);
                // Multi-tenant options
                options.ReplaceService<IModelCacheKeyFactory, EfCoreCustomModelCacheKeyFactory>();
                // The migration SQL generator and aggregate method translator are swapped for
                // custom ones on every context built here, including the contexts used for
                // migrations below.
                options.ReplaceService<IMigrationsSqlGenerator, SafeSqlServerMigrationsSqlGenerator>();
                options.ReplaceService<IAggregateMethodCallTranslatorProvider, CustomAggregateMethodCallTranslatorProvider>();

                var serviceDbOptions = sp.GetRequiredService<ServiceDbOptions<TContext>>();

                Guard.Against.Null(serviceDbOptions, nameof(serviceDbOptions));
                // AppOptions falls back to a default instance when the section is missing, so the
                // tenant substitution on the next line always receives a non-null argument.
                var appOptions = sp.GetRequiredService<IConfiguration>().GetOptions<AppOptions>(nameof(AppOptions)) ?? new AppOptions();

                // Because it is resolved inside the options callback, the connection string can
                // differ per scope, for example per tenant.
                var connectionString = serviceDbOptions.ConnectionString.ReplaceTenantPropValue(appOptions);

                // Migrations are looked up in the assembly that declares TContext, so each
                // context's migrations must live alongside it.
                options.UseSqlServer(connectionString, dbOptions => dbOptions.MigrationsAssembly(typeof(TContext).Assembly.GetName().Name));

                //https://docs.microsoft.com/en-us/ef/core/dbcontext-configuration/#avoiding-dbcontext-threading-issues
                IEnumerable<IInterceptor> defaultInterceptors = new List<IInterceptor>() {
                    new AggregatesDomainEventsStorageInterceptor(sp, sp.GetRequiredService<IAggregatesDomainEventsRequestStorage>()),
                    new AuditInterceptor(sp,sp.GetRequiredService<ICurrentTenantAndUserProvider>())
                };

                // When interceptorsFunc is supplied it receives the defaults, and its result
                // replaces them entirely, so it must include the defaults itself if they should
                // stay; a null result falls back to the defaults.
                options.AddInterceptors(interceptorsFunc?.Invoke(sp, defaultInterceptors) ?? defaultInterceptors);

                // The caller's builder runs last, so it can override anything configured above.
                dbContextBuilder?.Invoke(options, sp);
            },
            ServiceLifetime.Scoped, // Scoped is important because AddDbContext uses by default Scoped
            ServiceLifetime.Scoped
        );


        //only to resolve with TContext
        services.AddScoped<IDbContext>(provider => provider.GetRequiredService<TContext>());
        // These forwarding registrations use AddScoped rather than TryAdd, so if several contexts
        // are added, a single-service resolve of these interfaces returns the context registered
        // last.
        services.AddScoped<IDbFacadeResolver>(provider => provider.GetRequiredService<TContext>());
        services.AddScoped<IDomainEventContext>(provider => provider.GetRequiredService<TContext>());
        // The request's domain events, filled on save and dequeued by the transaction behavior.
        services.TryAddScoped<AggregatesDomainEventsRequestStorage>();
        // Both interfaces forward to the one scoped storage instance, so events written by the
        // interceptor and read through IDomainEventsAccessor are the same set within a request.
        services.TryAddScoped<IAggregatesDomainEventsRequestStorage>(provider => provider.GetRequiredService<AggregatesDomainEventsRequestStorage>());
        services.TryAddScoped<IDomainEventsAccessor>(provider => provider.GetRequiredService<AggregatesDomainEventsRequestStorage>());
        services.AddTransient<INotificationHandler<RequestForMigrateAndSeedDatabaseCreatedDomainEvent>, RequestFroMigrateAndSeedDatabaseCreatedNotificationHandler>();
        // AddHostedService ignores a duplicate registration of the same hosted service type, so
        // there is one migration host per TContext.
        services.AddHostedService<MigrationAndSeedDatabaseHostedService<TContext>>();
        // The migrations take a distributed lock per data source.
        services.AddCustomAppLock();
        return services;
    }

    /// <summary>
    /// Registers every IDataSeeder implementation found in the given assemblies as scoped;
    /// __SeedDataAsync later resolves them all from the tenant scope.
    /// </summary>
    public static IServiceCollection AddCustomDataSeeders(this IServiceCollection services, Assembly[] assemblies)
    {
        services.AddCustomScopedServicesFromAssemblies<IDataSeeder>(assemblies);
        return services;
    }


    /// <summary>
    /// Convenience overload that wraps a single assembly in an array.
    /// </summary>
    public static IServiceCollection AddCustomDataSeeders(this IServiceCollection services, Assembly assembly)
    {
        return services.AddCustomDataSeeders([assembly]);
    }

    /// <summary>
    /// Pairs the tenant/user provider with the options for TContext; both properties are required,
    /// so they must be set in the object initializer.
    /// </summary>
    public class DbContextUseRunHelper<TContext>
    where TContext : DbContext, IDbContext
    {
        public required ICurrentTenantAndUserProvider TenantInfo { get; set; }

        public required DbContextOptions<TContext> Options { get; set; }
    }

    /// <summary>
    /// Delegates with useBackgroundService left at its default of true.
    /// </summary>
    public static IApplicationBuilder UseMigrationForAllTenant<TContext>(this IApplicationBuilder app, Func<DbContextUseRunHelper<TContext>, TContext> dbs)
        where TContext : DbContext, IDbContext
    {
        return UseCustomMigrationsWithSeederForAllTenant<TContext>(app);
    }

    /// <summary>
    /// With the background service (the default), nothing runs here. Otherwise startup blocks until
    /// every tenant is migrated and seeded, and GetResult rethrows the original exception rather
    /// than wrapping it in an AggregateException.
    /// </summary>
    public static IApplicationBuilder UseCustomMigrationsWithSeederForAllTenant<TContext>(this IApplicationBuilder app, bool useBackgroundService = true)
        where TContext : DbContext, IDbContext
    {
        if (!useBackgroundService)
            __CustomMigrationsWithSeederForAllTenantAsync<TContext>(app.ApplicationServices).GetAwaiter().GetResult();

        return app;
    }


    /// <summary>
    /// Closes the generic method over the runtime type and awaits the returned Task; the argument
    /// array must match that method's parameter order exactly.
    /// </summary>
    public static async Task ___CustomMigrationsWithSeederForAllTenantAsync(IServiceProvider serviceProvider, Type TContext, CancellationToken cancellationToken = default)
    {
        await (Task)typeof(Extensions)
                     .GetMethod(nameof(__CustomMigrationsWithSeederForAllTenantAsync), BindingFlags.Public | BindingFlags.Static)!
                     .MakeGenericMethod(TContext)
                     .Invoke(null, [serviceProvider, cancellationToken])!;
    }
    /// <summary>
    /// Migrates and seeds every tenant using the root provider; each tenant then gets its own scope
    /// further down.
    /// </summary>
    public static async Task __CustomMigrationsWithSeederForAllTenantAsync<TContext>(IServiceProvider serviceProvider, CancellationToken cancellationToken = default)
        where TContext : DbContext, IDbContext
    {
        var options = serviceProvider.GetService<ServiceDbOptions<TContext>>() ?? serviceProvider.GetService<ServiceDbOptions>();

        try
        {
            // Tenants are read inside a short-lived scope that is disposed before any migration
            // starts, because the tenants service is resolved as a scoped dependency.
            List<ApplicationTenantInfo> allTenants;
            using (var scope = serviceProvider.CreateAsyncScope())
            {
                allTenants = (await scope.ServiceProvider.GetRequiredService<ILordezoTenantsService>().GetAllAsync()).ToList();
            }

            // With EnableShared set, a default shared instance is migrated as one more tenant;
            // when options is null, both flags here count as false.
            if (options?.EnableShared ?? false)
                allTenants.Add(ApplicationTenantInfo.CreateDefaultSharedInstance());

            // Unless EnableAppsMaster is set, any tenant whose Id equals an empty GUID string with
            // every '0' replaced by 'A' is excluded.
            if (!(options?.EnableAppsMaster ?? false))
                allTenants = allTenants.Where(f => !(f.Id?.Equals(Guid.Empty.ToString().Replace('0', 'A')) ?? false)).ToList();

            // Parallel execution is the default when the key is missing from configuration.
            var paralelRaw = serviceProvider.GetRequiredService<IConfiguration>().GetValue<bool?>("EnableParalelMigrationAndSeedrs");
            if (paralelRaw ?? true)
            {
                // All tenants start at once. Migrations against the same data source still wait on
                // each other through the lock taken in __MigrateAsync, and WhenAll rethrows the
                // first tenant failure.
                await Task.WhenAll(allTenants
                                     .Select(t => serviceProvider
                                                  .__MigrateThenSeedDataForSingleTenantAsync<TContext>(t, null, cancellationToken)));
            }
            else
            {
                // In sequential mode, cancellation is checked between tenants, so a tenant that
                // has already started finishes its step before the loop stops.
                foreach (var tenant in allTenants)
                {
                    if (cancellationToken.IsCancellationRequested)
                        break;

                    // Seed Database for Current Tenant
                    await serviceProvider.__MigrateThenSeedDataForSingleTenantAsync<TContext>(tenant, null, cancellationToken);
                }
            }
        }
        catch (Exception ex)
        {
            //Only for not-production, on production should be throw if failed.
            Serilog.Log.Logger.Error("EF-CustomMigrationsWithSeederForAllTenantAsync: {msg} {stackTrace}", ex.Message, ex.StackTrace);
            // Without ThrowIfError, a failure is only logged and startup continues.
            if (options?.ThrowIfError ?? false)
                throw;
        }
    }

    /// <summary>
    /// Reflection bridge to the single-tenant method for a runtime context type; the argument order
    /// must match its parameters.
    /// </summary>
    public static async Task ___MigrateThenSeedDataForSingleTenantAsync(this IServiceProvider serviceProvider, Type TContext, ApplicationTenantInfo tenant, bool? throwIfError, CancellationToken cancellationToken = default)
    {
        await (Task)typeof(Extensions)
              .GetMethod(nameof(__MigrateThenSeedDataForSingleTenantAsync), BindingFlags.Public | BindingFlags.Static)!
              .MakeGenericMethod(TContext)
              .Invoke(null, [serviceProvider, tenant, throwIfError, cancellationToken])!;
    }
    /// <summary>
    /// Runs migrate, then NoSql index creation, then seeding for one tenant in a scope created for
    /// that tenant. Passing throwIfError only affects the inner migrate and seed calls; the catches
    /// here rethrow based on ServiceDbOptions.ThrowIfError.
    /// </summary>
    public static async Task __MigrateThenSeedDataForSingleTenantAsync<TContext>(this IServiceProvider serviceProvider, ApplicationTenantInfo tenant, bool? throwIfError, CancellationToken cancellationToken = default)
        where TContext : DbContext, IDbContext
    {

        // Options come from the root provider so that the outer catch can still use them when
        // creating the scope or the context fails.
        var options = serviceProvider.GetService<ServiceDbOptions<TContext>>() ?? serviceProvider.GetService<ServiceDbOptions>();
        try
        {
            // The outer try exists to catch failures in creating the tenant scope or resolving the
            // context, which happen before the inner try.
            using var scope = serviceProvider.CreateTenantAsyncScope(tenant);
            var context = scope.ServiceProvider.GetRequiredService<TContext>();

            try
            {
                var serviceDbOptions = scope.ServiceProvider.GetService<ServiceDbOptions<TContext>>() ?? scope.ServiceProvider.GetService<ServiceDbOptions>();
                var appOptions = scope.ServiceProvider.GetRequiredService<AppOptions>();
                // The tuple is set before migration begins, so it is in place for the whole
                // migrate, index and seed sequence of this tenant.
                CustomEfCoreMigrationContext.Current.Value = (tenant, serviceDbOptions, appOptions);
                // Migrate Database for Current Tenant
                await scope.ServiceProvider.__MigrateAsync<TContext>(tenant, context, throwIfError, cancellationToken);

                // EnsureIndex NoSql
                var noSqlIndexes = scope.ServiceProvider.GetServices<IHasNoSqlEnsureIndexes>();
                // Each NoSql index failure is logged and skipped, so one failing index store
                // neither blocks the others nor prevents seeding.
                foreach (var noSqlIndex in noSqlIndexes ?? [])
                {
                    try
                    {
                        await noSqlIndex.EnsureIndexesAsync(cancellationToken);
                    }
                    catch (Exception ex)
                    {
                        Serilog.Log.Logger.Error("[" + DateTime.UtcNow.ToString("s") + "] EnsureIndexesAsync NoSql: {tenantid}, {tenantIdentifier} {msg} {stackTrace}", tenant.Id, tenant.Identifier, ex.Message, ex.StackTrace);
                    }
                }

                // Seed Database
                await scope.ServiceProvider.__SeedDataAsync(tenant, context, throwIfError, cancellationToken);
            }
            catch (Exception ex)
            {
                // Migration and seed errors that were not rethrown inside those methods still
                // reach this point only if they escaped them; they are logged with the tenant id
                // and identifier.
                Serilog.Log.Logger.Error("[" + DateTime.UtcNow.ToString("s") + "] EF-Migration&SeederAsync(2): {tenantid}, {tenantIdentifier} {msg} {stackTrace}", tenant.Id, tenant.Identifier, ex.Message, ex.StackTrace);
                if (options?.ThrowIfError ?? false)
                    throw;
            }
            finally
            {
                // The context and scope are disposed explicitly in finally, so they are released
                // whether migration and seeding succeed or fail.
                await context.DisposeAsync();
                await scope.DisposeAsync();
            }
        }
        catch (Exception ex)
        {
            // Errors that occur before the context exists end up here and are logged at Fatal
            // level.
            Serilog.Log.Logger.Fatal("EF-Migration&SeederAsync(3): {tenantid}, {tenantIdentifier} {msg} {stackTrace}", tenant.Id, tenant.Identifier, ex.Message, ex.StackTrace);
            if (options?.ThrowIfError ?? false)
                throw;
        }
    }

    /// <summary>
    /// Applies pending migrations for one tenant's context while holding the data-source lock. A
    /// failed attempt is retried up to RetryCount times in total, with a delay between attempts,
    /// and the last error is rethrown only when configured.
    /// </summary>
    public static async Task __MigrateAsync<TContext>(this IServiceProvider serviceProvider, ApplicationTenantInfo tenant, TContext context, bool? throwIfError, CancellationToken cancellationToken = default) where TContext : DbContext, IDbContext
    {
        // The lock acquired below is held across every retry and released when the method returns,
        // through the await using declaration.
        var appLock = serviceProvider.GetRequiredAppLockService();

        var eventDispatcher = serviceProvider.GetService<IEventDispatcher>();

        var appOptions = serviceProvider.GetRequiredService<AppOptions>();
        Func<IDomainEvent, Task> pubEfEvent = async @event =>
        {
        };

        var dbContextName = typeof(TContext).Name;

        // The connection's data source (server, or file for SQLite) for lock key uniqueness
        var databaseName = context.Database.GetDbConnection().DataSource;

        // Acquire lock per data source to prevent concurrent migrations on the same server
        await using var locker = await appLock.AcquireAsync($"DbMigration{databaseName}", TimeSpan.FromMinutes(10), cancellationToken);

        // This lookup uses the tenant scope passed in, unlike the root-provider lookup in the
        // caller.
        var serviceDbOptions = serviceProvider.GetService<ServiceDbOptions<TContext>>() ?? serviceProvider.GetService<ServiceDbOptions>();

        // Retry logic for transient migration failures
        var retryCount = 0;
        var createDatabase = true;
        // Example: three attempts in total. Attempt one fails, retryCount becomes 1 and the loop
        // waits 5000 ms; attempt two fails, retryCount becomes 2 and it waits again; attempt three
        // fails, retryCount reaches 3, and the loop condition ends it.
        RetryOptions retryOptions = new RetryOptions
        {
            RetryCount = 3,
            SleepDuration = 5 * 1000
        };
        var migrationStarted = DateTime.UtcNow;
        IEnumerable<string>? pendingMigrations = null;
        Exception? errorRecieved = null;
        while (retryCount < retryOptions.RetryCount)
        {
            try
            {
                // Cancellation before an attempt returns quietly, without an exception.
                if (cancellationToken.IsCancellationRequested) return;

                // Ensure database exists - only needed until it succeeded once
                if (createDatabase)
                {
                    // Create empty database if it doesn't exist using EF Core's MigrationHelpers
                    // https://github.com/aspnet/EntityFramework/issues/4221
                    // https://github.com/dotnet-architecture/eShopOnContainers/issues/3869
                    await context.CreateEmptyDatabaseIfNotExistsAsync(cancellationToken);
                    // Schema transfer runs when the options enable it or when the context
                    // implements IDbContextHasOldestSchema; it happens right after the database is
                    // ensured and before pending migrations are read.
                    if ((serviceDbOptions?.EnableTransferSchema ?? false) || context is IDbContextHasOldestSchema)
                    {
                        int transferSchemaResult = await context.TransferMigrationTableToNewSchemaAsync(cancellationToken);
                        Serilog.Log.Logger.Information(messageTemplate: "transfer schema {transferSchemaResult}", transferSchemaResult);
                    }
                }
                // Cleared after the create step succeeds, so retries skip database creation and
                // schema transfer.
                createDatabase = false;

                // Pending migrations are read again on each attempt, so a retry sees only the
                // migrations not yet applied.
                pendingMigrations = await context.Database.GetPendingMigrationsAsync(cancellationToken);

                //check retryCount because if its second time it already send event before error
                if (retryCount == 0)
                {
                    await pubEfEvent(
                        new DatabaseMigrationStartedDomainEvent()
                        {
                            PendingMigrations = [.. pendingMigrations ?? []],
                            AppName = appOptions.Name,
                            DbContextType = dbContextName,
                            StartedAtUtc = migrationStarted
                        });
                }

                Serilog.Log.Logger.Information("EF-MigrateAsync {tenantid}, {tenantIdentifier} pendingMigrations:{pendingMigrations}", tenant.Id, tenant.Identifier, string.Join(", ", pendingMigrations ?? []));

                // Migrate and TRY To APPLY ALL MIGRATIONS WAS PENDING scripts incrementaly
                await context.ApplyMigrationsOneByOneAsync(cancellationToken);

                // Publish completion event
                await pubEfEvent(
                    new DatabaseMigrationCompletedDomainEvent()
                    {
                        AppliedMigrations = [.. pendingMigrations ?? []],
                        AppName = appOptions.Name,
                        CompletedAtUtc = DateTime.UtcNow,
                        DbContextType = dbContextName,
                        StartedAtUtc = migrationStarted
                    });
            }
            catch (Exception ex)
            {
                errorRecieved = ex;

                Serilog.Log.Logger.Error(ex, "EF-MigrateAsync {tenantid}, {tenantIdentifier} pendingMigrations:{pendingMigrations} \nerror {message}", tenant.Id, tenant.Identifier,
                                         string.Join(", ", pendingMigrations ?? []), ex.Message);


                // The counter rises only on failure; a successful attempt leaves through the break
                // below.
                retryCount++;

                // On the final failure the loop does not continue, and the while condition ends it
                // when no exception is thrown.
                if (retryCount >= retryOptions.RetryCount)
                {
                    //raise event for database migration failed
                    await pubEfEvent(
                        new DatabaseMigrationFailedDomainEvent()
                        {
                            AppName = appOptions.Name,
                            DbContextType = dbContextName,
                            ErrorMessage = ex.Message + ", inner:" + ex.InnerException?.Message,
                            StackTrace = ex.StackTrace,
                            AttemptedMigrations = [.. pendingMigrations ?? []],
                            FailedAtUtc = DateTime.UtcNow
                        });

                    // ServiceDbOptions.ThrowIfError takes precedence when it yields a value, then
                    // the throwIfError argument, otherwise false. ExceptionDispatchInfo rethrows
                    // the original exception with its stack trace kept.
                    if (serviceDbOptions?.ThrowIfError ?? throwIfError ?? false)
                        ExceptionDispatchInfo.Capture(errorRecieved).Throw();
                }
                else
                {
                    // The delay observes the token, so cancellation during the wait throws out of
                    // the catch block and ends the method.
                    await Task.Delay(retryOptions.SleepDuration, cancellationToken); // Optional: delay before retrying
                    continue;
                }
            }

            // Reached only after a successful attempt; if cancellation was requested meanwhile, it
            // surfaces as an OperationCanceledException instead of a normal return.
            errorRecieved = null;
            retryOptions = null!;
            pendingMigrations = null;
            if (cancellationToken.IsCancellationRequested)
                cancellationToken.ThrowIfCancellationRequested();
            break;
        }
    }
    /// <summary>
    /// Runs every registered IDataSeeder in ascending Order within the tenant scope; when none are
    /// registered it does nothing.
    /// </summary>
    public static async Task __SeedDataAsync<TContext>(this IServiceProvider serviceProvider, ApplicationTenantInfo tenant, TContext context, bool? throwIfError, CancellationToken cancellationToken = default) where TContext : DbContext, IDbContext
    {
        // OrderBy is deferred, so the sort is re-evaluated each time the sequence is enumerated
        // below.
        var dataSeeders = serviceProvider.GetServices<IDataSeeder>().OrderBy(f => f.Order);
        if (dataSeeders.Any())
        {
            var eventDispatcher = serviceProvider.GetService<IEventDispatcher>();

            var appOptions = serviceProvider.GetRequiredService<AppOptions>();
            Func<IDomainEvent, Task> pubEfEvent = async @event =>
            {
            };

            var serviceDbOptions = serviceProvider.GetService<ServiceDbOptions<TContext>>() ?? serviceProvider.GetService<ServiceDbOptions>();

            var dbContextName = typeof(TContext).Name;

            // Publish seeding started event
            DateTime seedingStarted = DateTime.UtcNow;
            await pubEfEvent(
                new DatabaseSeedingStartedDomainEvent()
                {
                    Seeders = [.. dataSeeders.Select(f => f.GetType().Name)],
                    AppName = appOptions.Name,
                    DbContextType = dbContextName,
                    StartedAtUtc = seedingStarted
                });

            Exception? seedingError = null;
            try
            {
                // Seeders run one after another; a seeder with a lower Order has finished before
                // the next one starts.
                foreach (var dataSeeder in dataSeeders)
                {
                    // Cancellation stops the remaining seeders without an exception, and execution
                    // continues to the code after the loop.
                    if (cancellationToken.IsCancellationRequested) break;


                    Console.WriteLine("[" + DateTime.UtcNow.ToString("s") + "] Seeding [" + dataSeeder.Order + "] " + dataSeeder.GetType().Name);
                    // An exception from any seeder skips every later seeder and goes to the catch.
                    await dataSeeder.SeedAllAsync(cancellationToken);
                    Console.WriteLine("[" + DateTime.UtcNow.ToString("s") + "] End Seeding 2 " + dataSeeder.GetType().Name);
                }

                // Publish seeding completion event
                await pubEfEvent(
                    new DatabaseSeedingCompletedDomainEvent()
                    {
                        AppName = appOptions.Name, DbContextType = dbContextName,
                        CompletedAtUtc = DateTime.UtcNow
                    });
            }
            catch (Exception ex)
            {
                seedingError = ex;


                // Publish seeding failed event
                await pubEfEvent(
                    new DatabaseSeedingFailedDomainEvent()
                    {
                        AppName = appOptions.Name,
                        DbContextType = typeof(TContext).Name,
                        ErrorMessage = ex.Message + ", inner:" + ex.InnerException?.Message,
                        StackTrace = ex.StackTrace,
                        FailedAtUtc = DateTime.UtcNow
                    });
                // This uses the same precedence as in __MigrateAsync:
                // ServiceDbOptions.ThrowIfError, then the throwIfError argument, then false. When
                // it is false, a seeding failure does not propagate to the caller.
                if (serviceDbOptions?.ThrowIfError ?? throwIfError ?? false)
                    ExceptionDispatchInfo.Capture(seedingError).Throw();
            }
        }
    }
}
