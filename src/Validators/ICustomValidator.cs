/*
 * Contract for custom validators exposing two integer values, Order and Level, set by
 * implementers.
 */
namespace BuildingBlocks.Validators;

public interface ICustomValidator
{
    int Order { get; }
    int Level { get; }

}
