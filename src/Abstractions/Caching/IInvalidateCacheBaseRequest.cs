/*
 * Computes the cache keys tied to a request, asynchronously and with the service provider. Like
 * the key interface, TRequest is contravariant.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BuildingBlocks.Abstractions.Caching;

public interface IInvalidateCacheBaseRequest<in TRequest>
{
    Task<IEnumerable<string>> GetCacheKeysAsync(IServiceProvider sp, TRequest request, CancellationToken cancellationToken);
}
