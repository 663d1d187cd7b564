/*
 * Extension methods on DbContext that prepare a relational database: one creates a database with
 * no tables when none exists, the other applies pending migrations one at a time. Pending
 * migrations are the ones the context defines minus the ones the database records as applied, kept
 * in the context's order. Each is applied by migrating to it as the target. A failure is logged
 * and rethrown, which stops the rest, while the steps before it stay applied.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.EntityFrameworkCore;

public static class MigrationHelpers
{
    public static async Task CreateEmptyDatabaseIfNotExistsAsync(this DbContext context, CancellationToken cancellationToken = default)
    {
        var databaseCreator = context.Database.GetService<IRelationalDatabaseCreator>();

        bool databaseExists = await databaseCreator.ExistsAsync(cancellationToken);
        if (!databaseExists)
        {
            await databaseCreator.CreateAsync(cancellationToken);
            Log.Logger.Verbose("Empty database created successfully.");
        }
        else
        {
            Log.Logger.Verbose("Database already exists.");
        }
    }

    public static async Task ApplyMigrationsOneByOneAsync(this DbContext context, CancellationToken cancellationToken = default)
    {
        var allMigrations = (context.Database.GetMigrations()).ToList();

        var appliedMigrations = await context.Database.GetAppliedMigrationsAsync(cancellationToken);

        // Except keeps the order of allMigrations and drops duplicates. For example, all [A, B, C]
        // with applied [A] gives [B, C].
        var pendingMigrations = allMigrations.Except(appliedMigrations).ToList();

        if (!pendingMigrations.Any())
        {
            Log.Logger.Verbose("No pending migrations found.");
            return;
        }

        Log.Logger.Verbose($"Found {pendingMigrations.Count} pending migrations: {string.Join(", ", pendingMigrations)}");

        var migrator = context.GetInfrastructure().GetRequiredService<IMigrator>();

        foreach (var migrationId in pendingMigrations)
        {
            try
            {
                Log.Logger.Verbose($"Applying migration '{migrationId}'...");
                // The target is always the next pending id, so each call moves the schema forward
                // by exactly one migration.
                await migrator.MigrateAsync(targetMigration: migrationId, cancellationToken);
                Log.Logger.Verbose($"Successfully applied migration '{migrationId}'.");
            }
            catch (Exception ex)
            {
                Log.Logger.Error(
                    ex,
                    $"Failed to apply migration '{migrationId}'. Error: {ex.Message}"
                );
                // The original exception stays available as InnerException for callers.
                throw new InvalidOperationException($"Migration '{migrationId}' failed. No further migrations were applied.", ex);
            }
        }

        Log.Logger.Verbose("All pending migrations have been applied successfully.");
    }
}
