using Google.Protobuf.Collections;

namespace BuildingBlocks.Grpcs;

/// <summary>
/// One page of items with the count of all items the query matched.
/// </summary>
public interface ICustomGrpcResponsePageDto<TData>
{
    RepeatedField<TData> Items { get; }
    long TotalCount { get; set; }
}
