using BuildingBlocks.Abstractions.Persistence;
using BuildingBlocks.Grpcs;
using BuildingBlocks.Web;

namespace BuildingBlocks.NoSql.MongoDb;

/// <summary>
/// The common read/write store contracts, served from a MongoDB collection.
/// </summary>
public interface IMongoDbCommonStoreService<TEntity, TKey, TEntityResData, TEntityResMessage, TListEntityResData,
    TListEntityResMessage, TPageEntityResData, TPageEntityResMessage, TAddEntityReqMessage, TUpdateEntityReqMessage>
    : ICommonReadWriteStoreService<TEntity, TKey, TEntityResData, TEntityResMessage, TListEntityResData,
        TListEntityResMessage, TPageEntityResData, TPageEntityResMessage, TAddEntityReqMessage, TUpdateEntityReqMessage>
    where TEntity : class, IHasIdProp<TKey>, ICustomGrpcResponseData
    where TEntityResData : ICustomGrpcResponseData
    where TEntityResMessage : ICustomGrpcResponseMessageWithDataGeneric<TEntityResData>, new()
    where TListEntityResData : ICustomGrpcResponseListDto<TEntityResData>, new()
    where TListEntityResMessage : ICustomGrpcResponseMessageList<TListEntityResData, TEntityResData>, new()
    where TPageEntityResData : ICustomGrpcResponsePageDto<TEntityResData>, new()
    where TPageEntityResMessage : ICustomGrpcResponseMessagePage<TPageEntityResData, TEntityResData>, new()
{
}

/// <summary>
/// With the generic gRPC reply types filled in.
/// </summary>
public interface IMongoDbCommonStoreService<TEntity, TKey, TEntityResData, TAddEntityReqMessage, TUpdateEntityReqMessage>
    : IMongoDbCommonStoreService<TEntity, TKey, TEntityResData, GenericGrpcResponseMessage<TEntityResData>,
        GenericGrpcListResDto<TEntityResData>, GenericGrpcResponseListMessage<TEntityResData>,
        GenericGrpcPageResDto<TEntityResData>, GenericGrpcResponsePageMessage<TEntityResData>,
        TAddEntityReqMessage, TUpdateEntityReqMessage>
    where TEntity : class, IHasIdProp<TKey>, ICustomGrpcResponseData
    where TEntityResData : ICustomGrpcResponseData
{
}

/// <summary>
/// The entity is also the reply data and the add and update request.
/// </summary>
public interface IMongoDbCommonStoreService<TEntity, TKey>
    : IMongoDbCommonStoreService<TEntity, TKey, TEntity, TEntity, TEntity>
    where TEntity : class, IHasIdProp<TKey>, ICustomGrpcResponseData
{
}
