/*
 * Narrows a wide generic MongoDB store service into simpler shapes by filling in type arguments,
 * so a caller can pick the layer that matches how many types it needs. No layer adds behaviour of
 * its own: each only passes its constructor arguments to the next, more general base, which holds
 * the store logic. The three-argument layer fixes the single, list and page response types, the
 * two-argument layer also fixes the response data and both request messages to the entity, and the
 * one-argument layer further fixes the key to string. Each layer offers the same two constructors:
 * one takes a ready Mongo client and names, the other settings, a tenant and user provider and a
 * shared level.
 */
using System;
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.Grpcs;
using BuildingBlocks.NoSql.Services;
using BuildingBlocks.Web;
using Microsoft.Extensions.Logging;
using MongoDB.Driver;

namespace BuildingBlocks.NoSql.MongoDb
{
    /// <summary>
    /// Fixes TKey to string, so an entity here must expose a string Id; for example a store for an
    /// Order entity resolves to the ten-argument base with a string key and Order as the response
    /// data and as both request messages.
    /// </summary>
    public class AbstractMongoDbCommonStoreService<TEntity>
        : AbstractMongoDbCommonStoreService<TEntity, string>
        where TEntity : class, IHasIdProp<string>, ICustomGrpcResponseData
    {
        /// <summary>
        /// Public path: the caller supplies the client and both names directly, and all five values
        /// go unchanged to the base.
        /// </summary>
        public AbstractMongoDbCommonStoreService(
            ILogger logger,
            IServiceProvider serviceProvider,
            IMongoClient mongoClient,
            string dbName,
            string collectionName
        )
            : base(logger, serviceProvider, mongoClient, dbName, collectionName) { }

        /// <summary>
        /// Protected, so only a derived store can call it; dbName and collectionName default to
        /// null and are forwarded as null when omitted, leaving their handling to the base.
        /// </summary>
        protected AbstractMongoDbCommonStoreService(
            ILogger logger,
            IServiceProvider serviceProvider,
            ObroLixNoSqlSettings noSqlSettings,
            ICurrentTenantAndUserProvider currentTenant,
            int sharedLevel,
            string? dbName = null,
            string? collectionName = null
        )
            : base(
                logger,
                serviceProvider,
                noSqlSettings,
                currentTenant,
                sharedLevel,
                dbName,
                collectionName
            ) { }
    }

    /// <summary>
    /// Uses the entity itself as response data and as add and update message, which the base
    /// constraints accept because TEntity already implements the response-data interface and the Id
    /// interface required of update messages.
    /// </summary>
    public class AbstractMongoDbCommonStoreService<TEntity, TKey>
        : AbstractMongoDbCommonStoreService<
            TEntity,
            TKey,
            TEntity,
            TEntity,
            TEntity
        >,
            IMongoDbCommonStoreService<TEntity, TKey>
        where TEntity : class, IHasIdProp<TKey>, ICustomGrpcResponseData
    {
        public AbstractMongoDbCommonStoreService(
            ILogger logger,
            IServiceProvider serviceProvider,
            IMongoClient mongoClient,
            string dbName,
            string collectionName
        )
            : base(logger, serviceProvider, mongoClient, dbName, collectionName) { }

        protected AbstractMongoDbCommonStoreService(
            ILogger logger,
            IServiceProvider serviceProvider,
            ObroLixNoSqlSettings noSqlSettings,
            ICurrentTenantAndUserProvider currentTenant,
            int sharedLevel,
            string? dbName = null,
            string? collectionName = null
        )
            : base(
                logger,
                serviceProvider,
                noSqlSettings,
                currentTenant,
                sharedLevel,
                dbName,
                collectionName
            ) { }
    }

    /// <summary>
    /// Wraps TEntityResData in the generic single, list and page response types and declares the
    /// service under both the short and the full interface, so it can be resolved as either.
    /// </summary>
    public class AbstractMongoDbCommonStoreService<
        TEntity,
        TKey,
        TEntityResData,
        TAddEntityReqMessage,
        TUpdateEntityReqMessage
    > :
        AbstractMongoDbCommonStoreService<
            TEntity,
            TKey,
            TEntityResData,
            GenericGrpcResponseMessage<TEntityResData>,
            GenericGrpcListResDto<TEntityResData>,
            GenericGrpcResponseListMessage<TEntityResData>,
            GenericGrpcPageResDto<TEntityResData>,
            GenericGrpcResponsePageMessage<TEntityResData>,
            TAddEntityReqMessage,
            TUpdateEntityReqMessage
        >,
        IMongoDbCommonStoreService<
            TEntity,
            TKey,
            TEntityResData,
            TAddEntityReqMessage,
            TUpdateEntityReqMessage
        >,
        IMongoDbCommonStoreService<
            TEntity,
            TKey,
            TEntityResData,
            GenericGrpcResponseMessage<TEntityResData>,
            GenericGrpcListResDto<TEntityResData>,
            GenericGrpcResponseListMessage<TEntityResData>,
            GenericGrpcPageResDto<TEntityResData>,
            GenericGrpcResponsePageMessage<TEntityResData>,
            TAddEntityReqMessage,
            TUpdateEntityReqMessage
        >
        where TEntity : class, IHasIdProp<TKey>, ICustomGrpcResponseData
        where TEntityResData : ICustomGrpcResponseData
        where TUpdateEntityReqMessage : IHasIdProp<TKey>
    {
        /// <summary>
        /// Arguments are passed to the base by position, so the parameter order here must stay
        /// aligned with the base constructor.
        /// </summary>
        public AbstractMongoDbCommonStoreService(
            ILogger logger,
            IServiceProvider serviceProvider,
            IMongoClient mongoClient,
            string dbName,
            string collectionName
        )
            : base(logger, serviceProvider, mongoClient, dbName, collectionName) { }

        /// <summary>
        /// Same positional forwarding as the public constructor, including the optional names,
        /// which reach the base as null when not given.
        /// </summary>
        protected AbstractMongoDbCommonStoreService(
            ILogger logger,
            IServiceProvider serviceProvider,
            ObroLixNoSqlSettings noSqlSettings,
            ICurrentTenantAndUserProvider currentTenant,
            int sharedLevel,
            string? dbName = null,
            string? collectionName = null
        )
            : base(
                logger,
                serviceProvider,
                noSqlSettings,
                currentTenant,
                sharedLevel,
                dbName,
                collectionName
            ) { }
    }
}
