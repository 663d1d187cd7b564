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
/// Implements <see cref="BuildingBlocks.Abstractions.Persistence.ICommonReadWriteStoreService{TEntity,TId,TModel,TDataResponse,TListDataResponse,TListWithPageDataResponse,TPageResDto,TPageDataResponse,TResult,TItemResult}" />
/// through the contracts delivered by <see cref="AbstractMongoDbCommonStoreService{TEntity,TId}" />:
/// <see cref="BuildingBlocks.Abstractions.Persistence.ICommonLookupStoreService" />, command, and query services,
/// with settings resolved from <see cref="ObroLixNoSqlSettings" />.
/// Request and response bodies use gRPC DTO types from App.Grpc.Protobuf.
/// </remarks>
internal class TenantGroupLevelMongoDbCommonStoreService<TEntity> : AbstractMongoDbCommonStoreService<TEntity, string>, ITenantGroupMongoDbCommonStoreService<TEntity>
    , ICommonReadWriteStoreService<TEntity, string, TEntity, GenericGrpcResponseMessage<TEntity>, GenericGrpcListResDto<TEntity?>, GenericGrpcResponseListMessage<TEntity>, GenericGrpcPageResDto<TEntity?>, GenericGrpcResponsePageMessage<TEntity?>, TEntity?, TEntity?> where TEntity : class, IHasIdProp<string>, ICustomGrpcResponseData
{
    /// <summary>
    /// ObroLixNoSqlSettings is read only once, through CurrentValue, so this instance does not see
    /// settings reloaded after it is built. This class is the same as the user-level and
    /// tenant-level ones except for the 300 passed to the base, where those pass 100 and 200.
    /// </summary>
    public TenantGroupLevelMongoDbCommonStoreService(ILogger<TenantGroupLevelMongoDbCommonStoreService<TEntity>> logger, IServiceProvider serviceProvider, IOptionsMonitor<ObroLixNoSqlSettings> noSqlSettings, ICurrentTenantAndUserProvider currentTenant)
        : base(logger, serviceProvider, noSqlSettings.CurrentValue, currentTenant, 300, null, null)
    {
    }

}
