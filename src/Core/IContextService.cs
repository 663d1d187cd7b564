/*
 * Key-value store of objects by string id, with copying between stores, closure-based overrides
 * and get-or-set. The scoped and singleton variants derive from it.
 */
namespace BuildingBlocks.Core;

public interface IContextService
{
    object? Set(string id, object? value);
    object? Get(string id, object? defaultValue = null);
    bool Has(string id);
    void Destroy(string id);
    void Copy(IContextService from, IEnumerable<string>? keys = null);
    object? Override(string id, Func<object?, object?> closure);
    object? GetOrSet(string id, object? value);
    Dictionary<string, object?> GetContainer();
}
