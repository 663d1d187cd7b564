using BuildingBlocks.Grpcs;
using BuildingBlocks.Web;

namespace BuildingBlocks.Abstractions.Persistence;

/// <summary>
/// All store service contracts together, with the type parameters of AbstractCommonStoreService.
/// </summary>
public interface ICommonReadWriteStoreService<TEntity, TKey, TEntityResData, TEntityResMessage, TListEntityResData,
    TListEntityResMessage, TPageEntityResData, TPageEntityResMessage, TAddEntityReqMessage, TUpdateEntityReqMessage>
    : ICommonAddStoreService<TAddEntityReqMessage, TEntityResData, TEntityResMessage>,
        ICommonDeleteStoreService,
        ICommonUpdateStoreService<TUpdateEntityReqMessage, TEntityResData, TEntityResMessage>,
        ICommonReadStoreService<TEntityResData, TEntityResMessage,
            TListEntityResData, TListEntityResMessage, TPageEntityResData, TPageEntityResMessage>,
        ICommonLookupStoreService
    where TEntity : class, IHasIdProp<TKey>, ICustomGrpcResponseData
    where TEntityResData : ICustomGrpcResponseData
    where TEntityResMessage : ICustomGrpcResponseMessageWithDataGeneric<TEntityResData>, new()
    where TListEntityResData : ICustomGrpcResponseListDto<TEntityResData>, new()
    where TListEntityResMessage : ICustomGrpcResponseMessageList<TListEntityResData, TEntityResData>, new()
    where TPageEntityResData : ICustomGrpcResponsePageDto<TEntityResData>, new()
    where TPageEntityResMessage : ICustomGrpcResponseMessagePage<TPageEntityResData, TEntityResData>, new()
{
}
