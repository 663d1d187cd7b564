/*
 * Lists the two serialization formats, JSON and MessagePack, that caching code can choose between.
 */
namespace BuildingBlocks.Abstractions.Caching;

public enum CacheSerializationType
{
    Json,
    MessagePack
}
