/*
 * Declares concrete MongoDB store services for three sharing levels, each in a five-parameter form
 * with separate response, add and update types and in a two-parameter form over just entity and
 * key. Every class is a primary-constructor shell that receives its logger, service provider,
 * settings and current tenant provider from dependency injection and forwards them to a base
 * constructor. The only difference between the levels is the fixed number passed to the base: 100
 * for user, 200 for tenant and 300 for tenant group.
 */
using BuildingBlocks.NoSql.Services;
using BuildingBlocks.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MongoDB.Driver;
using System;

namespace BuildingBlocks.NoSql.MongoDb;

/// <summary>
/// noSqlSettings.CurrentValue is read once during construction, so a settings change after that
/// does not reach an existing instance or the client it built.
/// </summary>
internal class UserLevelMongoDbCommonStoreService<TEntity, TKey, TEntityResData, TAddEntityReqMessage,
    TUpdateEntityReqMessage>(
    ILogger<UserLevelMongoDbCommonStoreService<TEntity, TKey, TEntityResData, TAddEntityReqMessage,
        TUpdateEntityReqMessage>> logger,
    IServiceProvider serviceProvider,
    IOptionsMonitor<ObroLixNoSqlSettings> noSqlSettings,
    ICurrentTenantAndUserProvider currentTenant)
    : AbstractMongoDbCommonStoreService<TEntity, TKey, TEntityResData, TAddEntityReqMessage, TUpdateEntityReqMessage>(
        logger, serviceProvider, noSqlSettings.CurrentValue, currentTenant, 100)
    where TEntity : class, IHasIdProp<TKey>, Grpcs.ICustomGrpcResponseData
    where TEntityResData : Grpcs.ICustomGrpcResponseData
    where TUpdateEntityReqMessage : IHasIdProp<TKey>;

/// <summary>
/// Identical to the user-level form except for the 200 passed to the base; the constraints repeat
/// the base's, including the id on update requests.
/// </summary>
internal class TenantLevelMongoDbCommonStoreService<TEntity, TKey, TEntityResData, TAddEntityReqMessage,
    TUpdateEntityReqMessage>(
    ILogger<TenantLevelMongoDbCommonStoreService<TEntity, TKey, TEntityResData, TAddEntityReqMessage,
        TUpdateEntityReqMessage>> logger,
    IServiceProvider serviceProvider,
    IOptionsMonitor<ObroLixNoSqlSettings> noSqlSettings,
    ICurrentTenantAndUserProvider currentTenant)
    : AbstractMongoDbCommonStoreService<TEntity, TKey, TEntityResData, TAddEntityReqMessage, TUpdateEntityReqMessage>(
        logger, serviceProvider, noSqlSettings.CurrentValue, currentTenant, 200)
    where TEntity : class, IHasIdProp<TKey>, Grpcs.ICustomGrpcResponseData
    where TEntityResData : Grpcs.ICustomGrpcResponseData
    where TUpdateEntityReqMessage : IHasIdProp<TKey>;

/// <summary>
/// Tenant-group form passing 300; the logger is resolved with this closed generic type, so log
/// categories tell the levels apart.
/// </summary>
internal class TenantGroupLevelMongoDbCommonStoreService<TEntity, TKey, TEntityResData, TAddEntityReqMessage,
    TUpdateEntityReqMessage>(
    ILogger<TenantGroupLevelMongoDbCommonStoreService<TEntity, TKey, TEntityResData, TAddEntityReqMessage,
        TUpdateEntityReqMessage>> logger,
    IServiceProvider serviceProvider,
    IOptionsMonitor<ObroLixNoSqlSettings> noSqlSettings,
    ICurrentTenantAndUserProvider currentTenant)
    : AbstractMongoDbCommonStoreService<TEntity, TKey, TEntityResData, TAddEntityReqMessage, TUpdateEntityReqMessage>(
        logger, serviceProvider, noSqlSettings.CurrentValue, currentTenant, 300)
    where TEntity : class, IHasIdProp<TKey>, Grpcs.ICustomGrpcResponseData
    where TEntityResData : Grpcs.ICustomGrpcResponseData
    where TUpdateEntityReqMessage : IHasIdProp<TKey>;

/// <summary>
/// Two-parameter user-level form on the two-parameter base, passing 100 and carrying only the
/// entity and key constraints.
/// </summary>
internal class UserLevelMongoDbCommonStoreService<TEntity, TKey>(
    ILogger<UserLevelMongoDbCommonStoreService<TEntity, TKey>> logger,
    IServiceProvider serviceProvider,
    IOptionsMonitor<ObroLixNoSqlSettings> noSqlSettings,
    ICurrentTenantAndUserProvider currentTenant)
    : AbstractMongoDbCommonStoreService<TEntity, TKey>(logger, serviceProvider, noSqlSettings.CurrentValue, currentTenant, 100)
    where TEntity : class, IHasIdProp<TKey>, Grpcs.ICustomGrpcResponseData;

/// <summary>
/// Two-parameter tenant-level form, passing 200 with the same settings read at construction.
/// </summary>
internal class TenantLevelMongoDbCommonStoreService<TEntity, TKey>(
    ILogger<TenantLevelMongoDbCommonStoreService<TEntity, TKey>> logger,
    IServiceProvider serviceProvider,
    IOptionsMonitor<ObroLixNoSqlSettings> noSqlSettings,
    ICurrentTenantAndUserProvider currentTenant)
    : AbstractMongoDbCommonStoreService<TEntity, TKey>(logger, serviceProvider, noSqlSettings.CurrentValue, currentTenant, 200)
    where TEntity : class, IHasIdProp<TKey>, Grpcs.ICustomGrpcResponseData;

/// <summary>
/// Two-parameter tenant-group form passing 300; like the others it hands the injected current
/// tenant provider to the base unchanged.
/// </summary>
internal class TenantGroupLevelMongoDbCommonStoreService<TEntity, TKey>(
    ILogger<TenantGroupLevelMongoDbCommonStoreService<TEntity, TKey>> logger,
    IServiceProvider serviceProvider,
    IOptionsMonitor<ObroLixNoSqlSettings> noSqlSettings,
    ICurrentTenantAndUserProvider currentTenant)
    : AbstractMongoDbCommonStoreService<TEntity, TKey>(logger, serviceProvider, noSqlSettings.CurrentValue, currentTenant, 300)
    where TEntity : class, IHasIdProp<TKey>, Grpcs.ICustomGrpcResponseData;
