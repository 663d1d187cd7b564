/*
 * Resolves a field or alias per entity type, or returns its alias map.
 */
namespace BuildingBlocks.CommonLinq;

public interface ICommonLinqAliasRegistry
{
    string Resolve(Type entityType, string fieldOrAlias);
    bool TryGetAliases(Type entityType, out IReadOnlyDictionary<string, string> aliases);
}
