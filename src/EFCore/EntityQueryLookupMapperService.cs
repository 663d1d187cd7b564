/*
 * Turns an entity query into CommonLookupResDto rows using Mapster's ProjectToType, so the
 * projection stays inside the IQueryable instead of loading whole entities. The IServiceProvider
 * extension uses a registered IEntityQueryLookupMapper, or falls back to this class.
 */
using App.Grpc.Protobuf.Common.v1.DTO;
using Mapster;

namespace BuildingBlocks.EFCore;

public partial class EntityQueryLookupMapperService : IEntityQueryLookupMapper
{
    public Task<IQueryable<CommonLookupResDto>> MapToQueryableLookupAsync<TEntity>(IQueryable<TEntity> query, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(query.ProjectToType<CommonLookupResDto>());
    }
}

public static partial class EntityQueryLookupMapperExtensions
{
    extension(IServiceProvider sp)
    {
        public Task<IQueryable<CommonLookupResDto>> MapToQueryableLookupAsync<TEntity>(IQueryable<TEntity> query, CancellationToken cancellationToken) =>
            (sp.GetService(typeof(IEntityQueryLookupMapper)) as IEntityQueryLookupMapper ?? new EntityQueryLookupMapperService())
            .MapToQueryableLookupAsync(query, cancellationToken);
    }
}
