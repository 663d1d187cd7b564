/*
 * Base for entities with an Id of type TId; Product derives from it with int keys.
 */
namespace BuildingBlocks.Core.Model;

public abstract class Aggregate<TId>
{
    public TId Id { get; set; } = default!;
}
