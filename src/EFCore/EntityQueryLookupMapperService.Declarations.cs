namespace BuildingBlocks.EFCore;

public partial class EntityQueryLookupMapperService : IEntityQueryLookupMapper
{
}

public static partial class EntityQueryLookupMapperExtensions
{
}
