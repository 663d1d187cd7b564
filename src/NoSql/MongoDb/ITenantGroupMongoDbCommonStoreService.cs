using BuildingBlocks.Grpcs;
using BuildingBlocks.Web;

namespace BuildingBlocks.NoSql.MongoDb;

/// <summary>
/// Marks the tenant group-level store service.
/// </summary>
internal interface ITenantGroupMongoDbCommonStoreService<TEntity> : IMongoDbCommonStoreService<TEntity, string>
    where TEntity : class, IHasIdProp<string>, ICustomGrpcResponseData
{
}
