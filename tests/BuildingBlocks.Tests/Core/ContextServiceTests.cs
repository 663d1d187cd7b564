/*
 * Checks ContextService as a key bag: GetOrSet keeps the existing 1 rather than 5, Override turns
 * 1 into 3, and Copy replaces the target's contents so only x remains.
 */
using BuildingBlocks.Core;
using Xunit;

namespace BuildingBlocks.Tests.Core;

public class ContextServiceTests
{
    [Fact]
    public void Bag_sets_overrides_and_copy_replaces_with_the_chosen_keys()
    {
        var source = new ContextService();
        source.Set("x", 1);
        source.Set("y", 2);
        Assert.Equal(1, source.GetOrSet("x", 5));
        Assert.Equal(3, source.Override("x", v => (int)v! + 2));

        var target = new ContextService();
        target.Set("z", 0);
        target.Copy(source, ["x"]);

        Assert.Equal(new Dictionary<string, object?> { ["x"] = 3 }, target.GetContainer());
    }
}
