/*
 * One-time move on SQL Server of the EF migrations history table from the old schema to the
 * context's current default schema.
 */
using BuildingBlocks.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using System.Runtime.CompilerServices;

namespace BuildingBlocks.EFCore.PlSqlHelpers;

internal static partial class PlSqlHelperExtensions
{
    // SqlServer
    /// <summary>
    /// apply one time when move old generic __EfMigrationHistory table to new version with specific schema
    /// </summary>
    public static async Task<int> TransferMigrationTableToNewSchemaAsync<TContext>(this TContext context, CancellationToken cancellationToken = default) where TContext : DbContext
    {
        // Negative results report why nothing ran: -4 when the context has no schema, -2 when the
        // database is not SQL Server, and -3 when the old and new schemas are equal. Otherwise the
        // result is whatever ExecuteSqlAsync returns.
        if (context is not IDbContextHasSchema dbContextHasSchema)
            return -4;
        if (!context.Database.IsSqlServer())
            return -2;
        // The old schema falls back to "dbo" when the context does not provide one.
        var oldSchema = context is IDbContextHasOldestSchema dbContextHasOldestSchema
            ? dbContextHasOldestSchema.CurrentOldestSchema
            : "dbo";
        // string.Equals is ordinal, so "Dbo" and "dbo" count as different and the move still runs.
        if (dbContextHasSchema.CurrentDefaultSchema.Equals(oldSchema))
            return -3;

        // The table name falls back to EF's default "__EFMigrationsHistory" when the context names
        // none.
        return await context.TransfareTableToNewSchemaWithCreateSchemaIfNotExistsAsync(oldSchema, dbContextHasSchema.CurrentDefaultSchema,
            context is IDbContextHasMigrationsHistoryTableName migrationsHistoryTable
                ? migrationsHistoryTable.CurrentMigrationsHistoryTableName
                : "__EFMigrationsHistory", cancellationToken);
    }

    private static async Task<int> TransfareTableToNewSchemaWithCreateSchemaIfNotExistsAsync(this DbContext context, string oldSchema, string newSchema, string tblName,
        CancellationToken cancellationToken = default)
    {
        // ExecuteSqlAsync turns each interpolated value into a SQL parameter. Identifiers cannot
        // be parameters, so the script builds the CREATE SCHEMA and ALTER SCHEMA statements as
        // strings, with QUOTENAME around every name. Nothing happens if the table already exists
        // in the new schema or is absent from the old one, and the new schema is created only when
        // it is missing.
        return await context.Database.ExecuteSqlAsync(@$"
IF (1=1)
BEGIN
    DECLARE @newSchema NVARCHAR(MAX);
    SET @newSchema = {newSchema};
    DECLARE @oldSchema NVARCHAR(MAX);
    SET @oldSchema = {oldSchema};
    DECLARE @tblName NVARCHAR(MAX);
    SET @tblName = {tblName};
    IF NOT EXISTS (SELECT * FROM sys.tables WHERE name = @tblName AND schema_id = SCHEMA_ID(@newSchema))
    BEGIN
        IF EXISTS (SELECT * FROM sys.tables WHERE name = @tblName AND schema_id = SCHEMA_ID(@oldSchema))
        BEGIN
            DECLARE @sql NVARCHAR(MAX);
            IF NOT EXISTS (SELECT * FROM sys.schemas WHERE name = @newSchema) 
            BEGIN
                -- Create the schema
                SET @sql = 'CREATE SCHEMA ' + QUOTENAME(@newSchema) + ' AUTHORIZATION [dbo];';
                EXEC sp_executesql @sql;
            END
            -- Transfer the table to the new schema
            SET @sql = 'ALTER SCHEMA ' + QUOTENAME(@newSchema) + ' TRANSFER ' + QUOTENAME(@oldSchema) + '.' + QUOTENAME(@tblName) + ';';
            EXEC sp_executesql @sql;
        END
    END
END"
            , cancellationToken);
    }
}
