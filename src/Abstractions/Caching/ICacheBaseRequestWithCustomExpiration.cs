/*
 * Exposes two optional absolute expirations, both relative to now: a general one and one for the
 * local cache.
 */
using System;

namespace BuildingBlocks.Abstractions.Caching;

public interface ICacheBaseRequestWithCustomExpiration
{
    TimeSpan? GetAbsoluteExpirationRelativeToNow();
    TimeSpan? GetAbsoluteLocalCacheExpirationRelativeToNow();
}
