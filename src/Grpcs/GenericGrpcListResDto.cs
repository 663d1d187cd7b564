/*
 * List payload whose Items collection is created once and never replaced.
 */
using Google.Protobuf.Collections;

namespace BuildingBlocks.Grpcs;

public class GenericGrpcListResDto<T> : ICustomGrpcResponseListDto<T>
{
    public RepeatedField<T> Items { get; } = new();
}
