/*
 * Resolves a string to a string, and an object to the same type.
 */
namespace BuildingBlocks.Core;

public interface IContextValueResolver
{
    string Resolve(string value);
    T Resolve<T>(T instance) where T : class;
}
