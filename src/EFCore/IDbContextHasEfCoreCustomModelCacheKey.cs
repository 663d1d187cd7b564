/*
 * Lets an implementing context supply its own EF Core model-cache key string.
 */
namespace BuildingBlocks.EFCore
{
    public interface IDbContextHasEfCoreCustomModelCacheKey
    {
        string EfCoreCustomModelCacheKey();
    }
}
