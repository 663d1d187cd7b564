namespace BuildingBlocks.EFCore
{
    /// <summary>
    /// Lets a context use its own migrations history table instead of a shared one.
    /// </summary>
    public interface IDbContextHasMigrationsHistoryTableName
    {
        // base table name
        string MigrationsHistoryTableNameBuilder { get; }

        // after oldest  when oldest migration was executed successfully
        string CurrentMigrationsHistoryTableName { get; }
    }
}
