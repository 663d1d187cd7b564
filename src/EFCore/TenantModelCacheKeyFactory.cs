/*
 * Builds EF Core model cache keys, giving IDbContext contexts one cached model per type, tenant
 * and design-time flag.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace BuildingBlocks.EFCore;

public class TenantModelCacheKeyFactory : IModelCacheKeyFactory
{
    public object Create(DbContext context, bool designTime)
    {
         if(context is IDbContext dbContext)
         {
             // The tuple compares by value, so contexts of one type share a model only when their
             // tenant ids match.
             return (context.GetType(), dbContext.GetCurrentTenantId(), designTime);
         }
         else
         {
             return context.GetType();
         }
    }
}
