namespace BuildingBlocks.EFCore
{
    /// <summary>
    /// Exposes the schema the context maps to, in base and current forms.
    /// </summary>
    public interface IDbContextHasOldestSchema
    {
        // after oldest when oldest migration was executed successfully
        string CurrentOldestSchema { get; }

        // base schema name
        string OldestSchemaBuilder { get; }
    }
}
