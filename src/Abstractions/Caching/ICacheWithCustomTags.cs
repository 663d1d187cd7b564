/*
 * Computes cache tags from both the request and its response. This allows tags to depend on values
 * that exist only in the response.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BuildingBlocks.Abstractions.Caching;

public interface ICacheWithCustomTags<TRequest, TResponse>
{
    Task<IEnumerable<string>> GetCacheTagsAsync(IServiceProvider sp, TRequest request, TResponse response, CancellationToken cancellationToken);
}
