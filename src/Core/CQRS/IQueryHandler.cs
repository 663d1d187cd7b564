/*
 * MediatR handler limited to IQuery requests, with a matching response type.
 */
using MediatR;

namespace BuildingBlocks.Core.CQRS;

public interface IQueryHandler<in TQuery, TResponse> : IRequestHandler<TQuery, TResponse>
    where TQuery : IQuery<TResponse>;
