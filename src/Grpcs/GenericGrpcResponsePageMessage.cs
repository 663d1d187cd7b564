/*
 * Page reply envelope; Errors starts empty and cannot be replaced, while Data stays null until a
 * page is assigned.
 */
using Google.Protobuf.Collections;

namespace BuildingBlocks.Grpcs;

public class GenericGrpcResponsePageMessage<T> : ICustomGrpcResponseMessagePage<GenericGrpcPageResDto<T>, T>
{
    public int Status { get; set; }
    public string Title { get; set; } = "";
    public MapField<string, string[]> Errors { get; } = new();
    public GenericGrpcPageResDto<T> Data { get; set; } = default!;
}
