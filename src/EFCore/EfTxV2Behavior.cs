using BuildingBlocks.Abstractions.Events;
using BuildingBlocks.Abstractions.Persistence;
using BuildingBlocks.Core;
using BuildingBlocks.Exceptions;
using BuildingBlocks.Web;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BuildingBlocks.EFCore
{
    /// <summary>
    /// Pipeline behavior that gives each command its own transaction, or joins one that is already
    /// open.
    /// </summary>
    public class EfTxV2Behavior<TRequest, TResponse> : IPipelineBehavior<TRequest, TResponse>
        where TRequest : notnull, IRequest<TResponse>
    {
        protected readonly ILogger<EfTxV2Behavior<TRequest, TResponse>> _logger;
        protected readonly IServiceProvider _sp;

        public EfTxV2Behavior(
            ILogger<EfTxV2Behavior<TRequest, TResponse>> logger,
            IServiceProvider sp)
        {
            _logger = logger;
            _sp = sp;
        }

        public async Task<TResponse> Handle(
            TRequest request,
            RequestHandlerDelegate<TResponse> next,
            CancellationToken cancellationToken)
        {
            // Apply only to CQRS commands
            if (!GenericExtensions.IsCQRSCommand(typeof(TRequest)))
                return await next();

            var dbFacadeResolver = _sp.GetService<IDbFacadeResolver>(); // resolve DbContext dynamically

            // Without a registered resolver the command runs with no transaction at all.
            if (dbFacadeResolver is null)
                return await next();

            var strategy = dbFacadeResolver.Database.CreateExecutionStrategy();

            // Captured once, before the strategy runs, so a retried attempt still treats the
            // request as outer or inner by the state it had on entry.
            var isInnerTransaction = dbFacadeResolver.Database.CurrentTransaction is not null;

            // if connection strategy is enabled, we need to execute the transaction in a strategy
            // all logic is in the context
            return await strategy.ExecuteAsync(async () =>
            {
                _logger.LogInformation("Starting transaction for {RequestType}", typeof(TRequest).Name);
                // An outer request's transaction is reused rather than nested; a new one is begun
                // only when none is open on this connection.
                var transaction = dbFacadeResolver.Database.CurrentTransaction ??
                                  await dbFacadeResolver.Database.BeginTransactionAsync(cancellationToken);

                try
                {
                    // If we are in an inner transaction, we don't need to do anything
                    // save changes by inner transaction request
                    // the behaviors order is important, external transaction must be applied before this behavior
                    if (isInnerTransaction)
                    {
                        // Inner requests flush pending changes before their own handler runs but
                        // never commit or dispose; the outer request owns the transaction.
                        if (dbFacadeResolver is DbContext dbContext1 && dbContext1.ChangeTracker.HasChanges())
                        {
                            await dbContext1.SaveChangesAsync(cancellationToken);
                        }

                        return await next();
                    }

                    // Execute the request
                    // In Next(),any inner transaction like sql command are saved
                    // So, the behaviors order is important, external transaction must be applied before this behavior
                    var response = await next();

                    if (dbFacadeResolver is DbContext dbContext && dbContext.ChangeTracker.HasChanges())
                    {
                        await dbContext.SaveChangesAsync(cancellationToken);
                    }

                    // dispatch domain events from all aggregates in the request transaction scope
                    var domainEvents = _sp.GetRequiredService<IDomainEventsAccessor>().DequeueUncommittedDomainEvents();
                    if (domainEvents.Count > 0)
                    {
                        var eventDispatcher = _sp.GetService<IEventDispatcher>();
                        // With no dispatcher registered, dequeued events are dropped and the
                        // commit still proceeds.
                        if (eventDispatcher is not null)
                            await eventDispatcher.SendAsync(domainEvents, typeof(TRequest), cancellationToken);
                    }

                    // Commit comes after event dispatch, so work done by event handlers on the
                    // same connection commits or rolls back with the request.
                    await transaction.CommitAsync(cancellationToken);

                    _logger.LogInformation("Transaction committed for {RequestType}", typeof(TRequest).Name);

                    return response;
                }
                catch (System.Exception ex)
                {
                    _logger.LogError(
                        "An Error on {Prefix} Executing the {MediatrRequest} request with Exception: {Exception}", nameof(EfTxV2Behavior<TRequest, TResponse>), typeof(TRequest).FullName, ex);
                    // the request that began the transaction reverts it; an inner request leaves
                    // that to the outer one, which sees this error
                    if (!isInnerTransaction)
                        await transaction.RollbackAsync(cancellationToken);

                    switch (ex)
                    {
                        // custom exception thrown in lower layers
                        //  https://stackoverflow.com/questions/21164846/rethrow-custom-exception-without-losing-stack-trace
                        case CustomException exception:
                            // Status code and error code are carried over so callers mapping
                            // CustomException still see them; the original is kept as the inner
                            // exception.
                            throw new CustomException(
                                "An Error on {Prefix} Executing the {MediatrRequest} request with Exception: {Exception}. see inner exception for more details",
                                ex, exception.StatusCode, exception.Code);
                        default:
                            throw new Exception(
                                "An Error on {Prefix} Executing the {MediatrRequest} request with Exception: {Exception}. see inner exception for more details",
                                ex);
                    }
                }
                finally
                {
                    // Only the request that began the transaction disposes it, since an inner
                    // request shares the outer one's object.
                    if (transaction is not null && !isInnerTransaction)
                        await transaction.DisposeAsync();
                }
            });
        }
    }
}
