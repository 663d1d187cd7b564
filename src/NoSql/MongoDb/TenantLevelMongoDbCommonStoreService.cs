using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.Abstractions.Persistence;
using BuildingBlocks.Grpcs;
using BuildingBlocks.NoSql.Services;
using BuildingBlocks.Web;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using IServiceProvider = System.IServiceProvider;

namespace BuildingBlocks.NoSql.MongoDb;

/// <summary>
/// MongoDB implementation of the BuildingBlocks common read/write store service.
/// </summary>
/// <remarks>
/// Implements <see cref="ICommonReadWriteStoreService{TEntity,TId,TModel,TDataResponse,TListDataResponse,TListWithPageDataResponse,TPageResDto,TPageDataResponse,TResult,TItemResult}" />
/// through the contracts delivered by <see cref="AbstractMongoDbCommonStoreService{TEntity,TId}" />:
/// <see cref="BuildingBlocks.Abstractions.Persistence.ICommonLookupStoreService" />, command, and query services,
/// with settings resolved from <see cref="ObroLixNoSqlSettings" />.
/// Request and response bodies use gRPC DTO types from App.Grpc.Protobuf.
/// </remarks>
internal class TenantLevelMongoDbCommonStoreService<TEntity> : AbstractMongoDbCommonStoreService<TEntity, string>, ITenantAwareMongoDbCommonStoreService<TEntity>
    , ICommonReadWriteStoreService<TEntity, string, TEntity, GenericGrpcResponseMessage<TEntity>, GenericGrpcListResDto<TEntity?>, GenericGrpcResponseListMessage<TEntity>, GenericGrpcPageResDto<TEntity?>, GenericGrpcResponsePageMessage<TEntity?>, TEntity?, TEntity?> where TEntity : class, IHasIdProp<string>, ICustomGrpcResponseData
{
    /// <summary>
    /// CurrentValue is captured when the instance is built, so later changes to
    /// ObroLixNoSqlSettings are not seen here. The 200 passed to the base is the only difference
    /// from the user-level (100) and tenant-group (300) variants. Keep the three values distinct
    /// when changing any of them.
    /// </summary>
    public TenantLevelMongoDbCommonStoreService(ILogger<TenantLevelMongoDbCommonStoreService<TEntity>> logger, IServiceProvider serviceProvider, IOptionsMonitor<ObroLixNoSqlSettings> noSqlSettings, ICurrentTenantAndUserProvider currentTenant)
        : base(logger, serviceProvider, noSqlSettings.CurrentValue, currentTenant, 200, null, null)
    {
    }

}
