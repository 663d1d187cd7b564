/*
 * Builds EF Core model cache keys, giving contexts that supply a custom key one cached model per
 * key value, and others one per type.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace BuildingBlocks.EFCore;

public class EfCoreCustomModelCacheKeyFactory : IModelCacheKeyFactory
{
    public object Create(DbContext context, bool designTime)
    {
        return context is IDbContextHasEfCoreCustomModelCacheKey customCacheKeyFromContext
            ? (context.GetType(), customCacheKeyFromContext.EfCoreCustomModelCacheKey(), designTime)
            : context.GetType();
    }
}
