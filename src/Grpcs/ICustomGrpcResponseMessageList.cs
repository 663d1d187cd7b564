using Google.Protobuf.Collections;

namespace BuildingBlocks.Grpcs;

/// <summary>
/// A reply carrying a list of TData items.
/// </summary>
public interface ICustomGrpcResponseMessageList<TListData, TData>
{
    int Status { get; set; }
    string Title { get; set; }
    MapField<string, string[]> Errors { get; }
    TListData Data { get; set; }
}
