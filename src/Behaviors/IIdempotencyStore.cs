/*
 * Saves a response under an idempotency key plus the request name and reads it back by the same
 * pair. Commands compute their own key asynchronously with access to the service provider.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BuildingBlocks.Core.Event;

namespace BuildingBlocks.Behaviors;

public interface IIdempotencyStore
{
    Task<TResponse?> GetResultAsync<TResponse>(string key, string requestName, CancellationToken cancellationToken);
    Task SaveResultAsync<TResponse>(string key, string requestName, TResponse response, CancellationToken cancellationToken);
}

public interface IIdempotentCommand
{
    Task<string> GetIdempotencyKeyAsync(IServiceProvider sp, CancellationToken cancellationToken);
}
