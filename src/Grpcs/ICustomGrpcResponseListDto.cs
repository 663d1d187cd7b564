using Google.Protobuf.Collections;

namespace BuildingBlocks.Grpcs;

/// <summary>
/// A list of items; generated list DTOs implement it through their repeated items field.
/// </summary>
public interface ICustomGrpcResponseListDto<TData>
{
    RepeatedField<TData> Items { get; }
}
