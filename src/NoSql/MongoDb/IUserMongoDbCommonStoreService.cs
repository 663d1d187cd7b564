using BuildingBlocks.Grpcs;
using BuildingBlocks.Web;

namespace BuildingBlocks.NoSql.MongoDb;

/// <summary>
/// Marks the user-level store service.
/// </summary>
internal interface IUserMongoDbCommonStoreService<TEntity> : IMongoDbCommonStoreService<TEntity, string>
    where TEntity : class, IHasIdProp<string>, ICustomGrpcResponseData
{
}
