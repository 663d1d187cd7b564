/*
 * Lets an implementation compute the cache key for a request asynchronously, using the service
 * provider and the request. Because TRequest is contravariant (in), an implementation written for
 * a base request type also serves derived request types.
 */
using System;
using System.Threading.Tasks;
using System.Threading;
using BuildingBlocks.Abstractions.Persistence;

namespace BuildingBlocks.Abstractions.Caching;

public interface ICacheBaseRequest<in TRequest>
{
    Task<string> GetCacheKeyAsync(IServiceProvider sp, TRequest request, CancellationToken cancellationToken);
}
