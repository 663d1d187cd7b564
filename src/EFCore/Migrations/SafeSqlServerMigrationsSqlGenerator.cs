using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Update;

namespace BuildingBlocks.EFCore.Migrations;

/// <summary>
/// Drops table renames that keep both name and schema before SQL generation so <c>MigrateAsync</c> does not emit no-op
/// <c>ALTER SCHEMA [dbo] TRANSFER [dbo].[__EFMigrationsHistory]</c> on SQL Server.
/// A missing schema is taken as the model's default schema, or <c>dbo</c>.
/// </summary>
public class SafeSqlServerMigrationsSqlGenerator : SqlServerMigrationsSqlGenerator
{
    public SafeSqlServerMigrationsSqlGenerator(
        MigrationsSqlGeneratorDependencies dependencies,
        ICommandBatchPreparer commandBatchPreparer)
        : base(dependencies, commandBatchPreparer) { }

    public override IReadOnlyList<MigrationCommand> Generate(
        IReadOnlyList<MigrationOperation> operations,
        IModel? model,
        MigrationsSqlGenerationOptions options = MigrationsSqlGenerationOptions.Default)
        => base.Generate(Sanitize(operations, model), model, options);

    private static IReadOnlyList<MigrationOperation> Sanitize(
        IReadOnlyList<MigrationOperation> operations,
        IModel? model)
    {
        // A null model, which the base signature allows, falls back to dbo like a model without a
        // default schema.
        var defaultSchema = model?.GetDefaultSchema() ?? "dbo";
        // Order of the remaining operations is preserved; an empty input yields an empty list.
        var result = new List<MigrationOperation>(operations.Count);
        foreach (var op in operations)
        {
            // A rename that changes only the schema is kept; only renames whose name and schema
            // both stay the same are dropped.
            if (op is RenameTableOperation rename
                && rename.Name == rename.NewName)
            {
                // A null schema means the default, so null and "dbo" compare equal when the model
                // has no default schema; comparison is ordinal and case-sensitive.
                var from = rename.Schema ?? defaultSchema;
                var to = rename.NewSchema ?? defaultSchema;
                if (from == to)
                    continue;
            }

            result.Add(op);
        }

        return result;
    }
}
