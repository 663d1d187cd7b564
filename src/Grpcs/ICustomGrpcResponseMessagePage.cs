using Google.Protobuf.Collections;

namespace BuildingBlocks.Grpcs;

/// <summary>
/// A reply carrying one page of TData items.
/// </summary>
public interface ICustomGrpcResponseMessagePage<TPageData, TData>
{
    int Status { get; set; }
    string Title { get; set; }
    MapField<string, string[]> Errors { get; }
    TPageData Data { get; set; }
}
