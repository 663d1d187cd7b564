using Microsoft.EntityFrameworkCore;

namespace BuildingBlocks.EFCore.PlSqlHelpers;

static class PlSqlHelperExtensions
{
    /// <summary>
    /// Returns -4 when the context has no schema, -2 when it is not SQL Server, and -3 when the old
    /// and new schemas match. Otherwise it returns the ExecuteSqlAsync result.
    /// </summary>
    public static async Task<int> TransferMigrationTableToNewSchemaAsync<TContext>(this TContext context, CancellationToken cancellationToken = default) where TContext : DbContext
    {
        if (context is not IDbContextHasSchema dbContextHasSchema)
        {
            // cannon work without specific the schema name
            return -4;
        }

        if (context.Database.IsSqlServer() is false)
        {
            // for the now this just work for mssql
            return -2;
        }

        // When the context does not give an older schema, "dbo" is taken as the schema the history
        // table currently sits in.
        string oldestdbSchema = (context as IDbContextHasOldestSchema)?.CurrentOldestSchema ?? "dbo";

        // check the schema is different or not
        if (dbContextHasSchema.CurrentDefaultSchema.Equals(oldestdbSchema))
        {
            return -3;
        }
        // Falls back to EF Core's default history table name when the context does not set one.
        var migrationsHistoryTableName = (context as IDbContextHasMigrationsHistoryTableName)?.CurrentMigrationsHistoryTableName ?? "__EFMigrationsHistory";
        // transfare the schema
        return await context
            .TransfareTableToNewSchemaWithCreateSchemaIfNotExistsAsync(oldSchema: oldestdbSchema, newSchema: dbContextHasSchema.CurrentDefaultSchema, tblName: migrationsHistoryTableName, cancellationToken: cancellationToken);
    }

    static async Task<int> TransfareTableToNewSchemaWithCreateSchemaIfNotExistsAsync(this DbContext context, string oldSchema, string newSchema, string tblName, CancellationToken cancellationToken = default)
    {
        // The interpolated values become SQL parameters. Object names only go into the dynamic SQL
        // through QUOTENAME. The move happens only when the table is missing from the new schema
        // and present in the old one, so running this again does nothing. The target schema is
        // created under dbo when needed.
        FormattableString sql = $"""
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
            END
            """;
        // The return value is whatever ExecuteSqlAsync reports, which may not match the row count
        // of the transfer itself.
        return await context.Database.ExecuteSqlAsync(sql, cancellationToken);
    }
}
