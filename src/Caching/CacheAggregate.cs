/*
 * Gives each request type a default cache key prefix from the first two segments of its full type
 * name.
 */
namespace BuildingBlocks.Caching;

public abstract record CacheAggregate<TRequest, TResponse>
{
    public virtual Task<string> GetPrefixCacheKeyAsync(IServiceProvider sp, TRequest request,
        CancellationToken cancellationToken)
    {
        // Example: request type A.B.C gives the prefix Ch_A_B_.
        return Task.FromResult(
            $"Ch_{typeof(TRequest).FullName.Split('.')[0]}_{typeof(TRequest).FullName.Split('.')[1]}_");
    }
}
