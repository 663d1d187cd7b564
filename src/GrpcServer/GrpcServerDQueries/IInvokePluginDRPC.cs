/*
 * Declares one asynchronous operation that turns a plugin-invocation request DTO into a common
 * value-item response message.
 */
using App.Grpc.Protobuf.Common.v1;
using App.Grpc.Protobuf.Common.v1.DTO;

namespace BuildingBlocks.GrpcServer.GrpcServerDQueries;

public interface IInvokePluginDRPC
{
    /// <summary>
    /// The token is passed through so a caller can cancel a pending invocation.
    /// </summary>
    Task<CommonValueItemResDtoMessage> InvokePluginAsync(
        CommonDQueryInvokePluginReqDto request,
        CancellationToken cancellationToken
    );
}
