using BuildingBlocks.Grpcs;
using BuildingBlocks.Web;

namespace BuildingBlocks.NoSql.Services;

/// <summary>
/// Marks the tenant-less collection service.
/// </summary>
public interface IEllaTixNoSqlTenantlessGrpcService<TEntity>
    where TEntity : class, IHasIdProp<string>, ICustomGrpcResponseData
{
}
