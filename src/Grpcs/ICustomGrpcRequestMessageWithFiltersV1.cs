using App.Grpc.Protobuf.Common.v1.DTO;
using Google.Protobuf.Collections;

namespace BuildingBlocks.Grpcs;

/// <summary>
/// A request with the V1 filters: one filter item per property name.
/// </summary>
public interface ICustomGrpcRequestMessageWithFiltersV1
{
    MapField<string, CommonPropFilterItemDto> Filters { get; }
}
