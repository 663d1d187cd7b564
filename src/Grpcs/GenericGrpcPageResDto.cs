/*
 * Items is created once, while TotalCount is set apart from the items.
 */
using Google.Protobuf.Collections;

namespace BuildingBlocks.Grpcs;

public class GenericGrpcPageResDto<T> : ICustomGrpcResponsePageDto<T>
{
    public RepeatedField<T> Items { get; } = new();
    public long TotalCount { get; set; }
}
