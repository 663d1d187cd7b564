using BuildingBlocks.Grpcs;
using BuildingBlocks.Web;
using Microsoft.Extensions.Options;
using MongoDB.Driver;

namespace BuildingBlocks.NoSql.Services;

/// <summary>
/// Collection service with a client built from the settings' connection string. With
/// appendTenantIdToTheCollectionName the current tenant id is appended to the collection name, so
/// each tenant has its own collection.
/// </summary>
public class EllaTixNoSqlService<TEntity>
    : ObroLixNoSqlService<TEntity>
    where TEntity : class, IHasIdProp<string>, ICustomGrpcResponseData
{
    protected readonly IServiceProvider _sp;

    public EllaTixNoSqlService(
        IServiceProvider sp,
        IOptions<ObroLixNoSqlSettings> options,
        ICurrentTenantAndUserProvider currentTenant,
        bool appendTenantIdToTheCollectionName)
        : base(new MongoClient(options.Value.ConnectionString), options.Value)
    {
        _sp = sp;
        if (appendTenantIdToTheCollectionName)
            _colName = $"{_colName}_{currentTenant.GetCurrentTenantId().Replace('-', '_')}";
    }
}
