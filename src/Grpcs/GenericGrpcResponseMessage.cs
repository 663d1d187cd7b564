/*
 * Single-item reply envelope; Data holds default(T), null for reference types, until it is
 * assigned.
 */
using Google.Protobuf.Collections;

namespace BuildingBlocks.Grpcs;

public class GenericGrpcResponseMessage<T> : ICustomGrpcResponseMessageWithDataGeneric<T>
{
    public int Status { get; set; }
    public string Title { get; set; } = "";
    public MapField<string, string[]> Errors { get; } = new();
    public T Data { get; set; } = default!;
}
