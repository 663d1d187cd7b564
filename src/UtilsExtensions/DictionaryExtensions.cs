/*
 * AddOrReplace writes through the indexer, so a duplicate key overwrites the old value; Get gives
 * default, such as null or 0, for a missing key.
 */
namespace BuildingBlocks.UtilsExtensions;

public static class DictionaryExtensions
{
    public static void AddOrReplace<TKey, TValue>(this IDictionary<TKey, TValue> d, TKey key, TValue value) => d[key] = value;

    public static TValue? Get<TKey, TValue>(this IDictionary<TKey, TValue> d, TKey key)
        => d.TryGetValue(key, out var value) ? value : default;
}
