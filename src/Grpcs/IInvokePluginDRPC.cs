/*
 * Invokes a plugin from a query request DTO and returns one value-item response message.
 */
using App.Grpc.Protobuf.Common.v1;
using App.Grpc.Protobuf.Common.v1.DTO;

namespace BuildingBlocks.Grpcs;

public interface IInvokePluginDRPC
{
    Task<CommonValueItemResDtoMessage> InvokePluginAsync(CommonDQueryInvokePluginReqDto request, CancellationToken cancellationToken);
}
