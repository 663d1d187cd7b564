/*
 * Checks two things. First, a HybridCache with a JSON serializer for Item and a protobuf
 * serializer for Struct hands back equal but separate objects after caching. Second,
 * CacheAggregate builds its key prefix from the namespace.
 */
using BuildingBlocks.Caching;
using BuildingBlocks.Caching.Serializers.Json;
using BuildingBlocks.Caching.Serializers.MessagePackSerializers;
using Google.Protobuf.WellKnownTypes;
using Microsoft.Extensions.Caching.Hybrid;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BuildingBlocks.Tests.Caching;

public class CachingTests
{
    public class Item
    {
        public string Name { get; set; } = "";
    }

    private record Aggregate : CacheAggregate<Item, Item>;

    /// <summary>
    /// The first call stores the value through its factory. The second call's factory throws, so
    /// the test fails if the entry was not cached. NotSame shows that the value read back is a new
    /// object, not the stored reference.
    /// </summary>
    private static async Task<T> RoundTrip<T>(HybridCache cache, T value) where T : class
    {
        // A fresh Guid key keeps the two round trips in one cache from reading each other's
        // entries.
        var key = Guid.NewGuid().ToString();
        await cache.GetOrCreateAsync(key, _ => ValueTask.FromResult(value));
        var read = await cache.GetOrCreateAsync<T>(key, _ => throw new InvalidOperationException("not cached"));
        Assert.NotSame(value, read);
        return read;
    }

    [Fact]
    public async Task Json_and_protobuf_serializers_round_trip_through_HybridCache()
    {
        var cache = new ServiceCollection().AddHybridCache()
            .AddSerializer<Item, JsonHybridCacheSerializer<Item>>()
            .AddSerializer<Struct, ProtobufHybridCacheSerializer<Struct>>()
            .Services.BuildServiceProvider().GetRequiredService<HybridCache>();
        var proto = new Struct { Fields = { ["name"] = Value.ForString("p") } };

        Assert.Equal("j", (await RoundTrip(cache, new Item { Name = "j" })).Name);
        Assert.Equal(proto, await RoundTrip(cache, proto));
    }

    [Fact]
    public async Task CacheAggregate_prefixes_with_the_first_two_namespace_segments()
    {
        // Item lives in BuildingBlocks.Tests.Caching, so the first two segments give
        // "BuildingBlocks_Tests_" after the "Ch_" start. A null service provider is enough for
        // this call.
        Assert.Equal("Ch_BuildingBlocks_Tests_", await new Aggregate().GetPrefixCacheKeyAsync(null!, new Item(), default));
    }
}
