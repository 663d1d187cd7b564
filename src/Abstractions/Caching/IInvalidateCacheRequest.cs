/*
 * Lets a unit-returning request name the cache keys it invalidates, and a prefix.
 */
using MediatR;

namespace BuildingBlocks.Abstractions.Caching;

public interface IInvalidateCacheRequest<TRequest> where TRequest : IRequest<Unit>
{
    IEnumerable<string> CacheKeys(TRequest request);
    string GetPrefix();
}
