using BuildingBlocks.Grpcs;
using BuildingBlocks.Web;

namespace BuildingBlocks.NoSql.MongoDb;

/// <summary>
/// Marks the tenant-level store service.
/// </summary>
internal interface ITenantAwareMongoDbCommonStoreService<TEntity> : IMongoDbCommonStoreService<TEntity, string>
    where TEntity : class, IHasIdProp<string>, ICustomGrpcResponseData
{
}
