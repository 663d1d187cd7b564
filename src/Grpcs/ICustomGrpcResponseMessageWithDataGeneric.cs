using Google.Protobuf.Collections;

namespace BuildingBlocks.Grpcs;

/// <summary>
/// A reply carrying one item.
/// </summary>
public interface ICustomGrpcResponseMessageWithDataGeneric<TData>
{
    int Status { get; set; }
    string Title { get; set; }
    MapField<string, string[]> Errors { get; }
    TData Data { get; set; }
}
