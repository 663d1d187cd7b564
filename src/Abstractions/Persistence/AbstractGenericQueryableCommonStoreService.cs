/*
 * Supplies shortcut base classes that fill the store-service type parameters with the generic gRPC
 * reply, list and page wrappers. A subclass then names only the entity, key, payload and request
 * types, and the one-parameter form goes further.
 */
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.Grpcs;
using BuildingBlocks.Web;
using Microsoft.Extensions.Logging;

namespace BuildingBlocks.Abstractions.Persistence;

/// <summary>
/// String keys, with the entity itself used as the payload and as both the add and update request,
/// which its ICustomGrpcResponseData constraint allows.
/// </summary>
public abstract class AbstractGenericQueryableCommonStoreService<TEntity>(
    ILogger logger, IServiceProvider serviceProvider)
    : AbstractGenericQueryableCommonStoreService<TEntity, string, TEntity, TEntity, TEntity>(logger, serviceProvider)
    where TEntity : class, IHasIdProp<string>, ICustomGrpcResponseData;

public abstract class AbstractGenericQueryableCommonStoreService<TEntity, TKey, TEntityResData, TAddEntityReqMessage, TUpdateEntityReqMessage>(
    ILogger logger, IServiceProvider serviceProvider)
    : AbstractQueryableCommonStoreService<TEntity, TKey, TEntityResData,
        GenericGrpcResponseMessage<TEntityResData>, GenericGrpcListResDto<TEntityResData>,
        GenericGrpcResponseListMessage<TEntityResData>, GenericGrpcPageResDto<TEntityResData>,
        GenericGrpcResponsePageMessage<TEntityResData>, TAddEntityReqMessage, TUpdateEntityReqMessage>(logger,
        serviceProvider)
    where TEntity : class, IHasIdProp<TKey>, ICustomGrpcResponseData
    where TEntityResData : ICustomGrpcResponseData;
