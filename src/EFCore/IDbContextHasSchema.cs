namespace BuildingBlocks.EFCore;

/// <summary>
/// The schema the context maps to, where its migrations history table belongs.
/// </summary>
public interface IDbContextHasSchema
{
    string CurrentDefaultSchema { get; }
}
