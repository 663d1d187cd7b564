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
internal class UserLevelMongoDbCommonStoreService<TEntity> : AbstractMongoDbCommonStoreService<TEntity, string>, IUserMongoDbCommonStoreService<TEntity>
    , ICommonReadWriteStoreService<TEntity, string, TEntity, GenericGrpcResponseMessage<TEntity>, GenericGrpcListResDto<TEntity?>, GenericGrpcResponseListMessage<TEntity>, GenericGrpcPageResDto<TEntity?>, GenericGrpcResponsePageMessage<TEntity?>, TEntity?, TEntity?> where TEntity : class, IHasIdProp<string>, ICustomGrpcResponseData
{
    /// <summary>
    /// Settings are read once through CurrentValue, so a reload of ObroLixNoSqlSettings after
    /// construction does not reach this instance. This user-level class differs from the tenant and
    /// tenant-group variants only in the 100 passed to the base; those pass 200 and 300. All three
    /// pass null for the last two arguments.
    /// </summary>
    public UserLevelMongoDbCommonStoreService(ILogger<UserLevelMongoDbCommonStoreService<TEntity>> logger, IServiceProvider serviceProvider, IOptionsMonitor<ObroLixNoSqlSettings> noSqlSettings, ICurrentTenantAndUserProvider currentTenant)
        : base(logger, serviceProvider, noSqlSettings.CurrentValue, currentTenant, 100, null, null)
    {
    }

}
