using App.Grpc.Protobuf.Common.v1.DTO;

namespace BuildingBlocks.Grpcs;

/// <summary>
/// A request with the V3 filters: a tree of rule sets and rules.
/// </summary>
public interface ICustomGrpcRequestMessageWithFiltersV3
{
    FilterRuleSet FiltersV3 { get; }
}
