/*
 * Marks a MediatR request as a query; IsCQRSCommand treats every other request as a command.
 */
using MediatR;

namespace BuildingBlocks.Core.CQRS;

public interface IQuery<out TResponse> : IRequest<TResponse>;
