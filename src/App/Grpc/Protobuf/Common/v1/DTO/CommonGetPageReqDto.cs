using BuildingBlocks.Grpcs;

namespace App.Grpc.Protobuf.Common.v1.DTO;

public partial class CommonGetPageReqDto : ICustomGrpcRequestMessageWithFiltersV1, ICustomGrpcRequestMessageWithFiltersV3
{
}
