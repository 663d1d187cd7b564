namespace BuildingBlocks.Grpcs;

/// <summary>
/// Marks a type that may be carried as the data of a store service reply.
/// </summary>
public interface ICustomGrpcResponseData
{
}
