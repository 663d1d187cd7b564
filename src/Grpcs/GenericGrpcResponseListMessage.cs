/*
 * List reply envelope: Status and Title describe the outcome, Errors holds per-field messages, and
 * Data stays null until assigned.
 */
using Google.Protobuf.Collections;

namespace BuildingBlocks.Grpcs;

public class GenericGrpcResponseListMessage<T> : ICustomGrpcResponseMessageList<GenericGrpcListResDto<T>, T>
{
    public int Status { get; set; }
    public string Title { get; set; } = "";
    public MapField<string, string[]> Errors { get; } = new();
    public GenericGrpcListResDto<T> Data { get; set; } = default!;
}
