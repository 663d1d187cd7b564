using BuildingBlocks.Grpcs;
using BuildingBlocks.Web;
using Microsoft.Extensions.Options;

namespace BuildingBlocks.NoSql.Services;

/// <summary>
/// Tenant-less version of <see cref="EllaTixNoSqlService{TEntity}"/>.
/// Tenant scoping is removed from the constructor.
/// </summary>
public class EllaTixNoSqlTenantlessService<TEntity>
    : EllaTixNoSqlService<TEntity>, IEllaTixNoSqlTenantlessGrpcService<TEntity>
    where TEntity : class, IHasIdProp<string>, ICustomGrpcResponseData
{
    /// <summary>
    /// The literal false (no tenant id in the collection name) is the only thing this constructor
    /// adds over the base call; the tenant provider is still passed through.
    /// </summary>
    public EllaTixNoSqlTenantlessService(
        IServiceProvider sp,
        IOptions<ObroLixNoSqlSettings> options,
        ICurrentTenantAndUserProvider currentTenant)
        : base(sp, options, currentTenant, false)
    {
    }
}
