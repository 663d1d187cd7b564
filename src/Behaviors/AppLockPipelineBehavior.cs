/*
 * Wraps each MediatR command that implements IAppLockCommand in an application lock, resolving the
 * lock service and the request's own lock options, acquiring the lock and running the rest of the
 * pipeline.
 */
using BuildingBlocks.Core;
using MediatR;
using Microsoft.Extensions.Logging;

namespace BuildingBlocks.Behaviors;

public class AppLockPipelineBehavior<TRequest, TResponse>(ILogger<AppLockPipelineBehavior<TRequest, TResponse>> _logger, IServiceProvider _sp)
        : IPipelineBehavior<TRequest, TResponse>
        where TRequest : IAppLockCommand
{
    public async Task<TResponse> Handle(TRequest request, RequestHandlerDelegate<TResponse> next, CancellationToken cancellationToken)
    {
        var appLock = _sp.GetRequiredAppLockService();
        var lockOptions = await request.GetAppLockOptionsAsync(_sp, cancellationToken);

        _logger.LogInformation("----- AppLockPipelineBehavior command {CommandName} {AppLockKey}", request.GetType().Name, lockOptions.Key);

        // Await using keeps the lock held until next() finishes or throws, then disposes it.
        await using var commandLock = await appLock.AcquireByOptionsAsync(lockOptions, cancellationToken);

        return await next();
    }
}
