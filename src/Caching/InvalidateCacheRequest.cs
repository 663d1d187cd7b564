/*
 * Base for MediatR requests returning Unit that name cache keys to invalidate; subclasses supply
 * keys per request.
 */
using System.Collections.Generic;
using BuildingBlocks.Abstractions.Caching;
using MediatR;

namespace BuildingBlocks.Caching;

public abstract class InvalidateCacheRequest<TRequest> : IInvalidateCacheRequest<TRequest>
    where TRequest : IRequest<Unit>
{
    public abstract IEnumerable<string> CacheKeys(TRequest request);

    /// <summary>
    /// Returns "Ch_" unless a subclass overrides it.
    /// </summary>
    public virtual string GetPrefix()
    {
        return "Ch_";
    }
}
