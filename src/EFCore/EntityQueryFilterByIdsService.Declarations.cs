using FilterRuleSet = App.Grpc.Protobuf.Common.v1.DTO.FilterRuleSet;
using FilterRulesValue = App.Grpc.Protobuf.Common.v1.DTO.FilterRulesValue;
using FilterRule = App.Grpc.Protobuf.Common.v1.DTO.FilterRule;
namespace BuildingBlocks.EFCore;

public partial class EntityQueryFilterByIdsService : IEntityQueryFilterByIds
{
}

public static partial class EntityQueryFilterByIdsExtensions
{
}
