/*
 * Turns an entity query into a query of CommonLookupResDto rows, asynchronously, for any entity
 * type.
 */
using App.Grpc.Protobuf.Common.v1.DTO;

namespace BuildingBlocks.EFCore;

public interface IEntityQueryLookupMapper
{
    Task<IQueryable<CommonLookupResDto>> MapToQueryableLookupAsync<TEntity>(IQueryable<TEntity> query, CancellationToken cancellationToken = default);
}
