namespace BuildingBlocks.EFCore;

public class EntityQueryLookupMapperService : IEntityQueryLookupMapper
{
    /// <summary>
    /// Projects with Mapster's ProjectToType, so the mapping stays in the query expression instead
    /// of running over loaded entities.
    /// </summary>
    public Task<IQueryable<CommonLookupResDto>> MapToQueryableLookupAsync<TEntity>(IQueryable<TEntity> query, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(query.ProjectToType<CommonLookupResDto>());
    }
}

public static class EntityQueryLookupMapperExtensions
{
    /// <summary>
    /// Falls back to the default mapper when no IEntityQueryLookupMapper is registered.
    /// </summary>
    public static Task<IQueryable<CommonLookupResDto>> MapToQueryableLookupAsync<TEntity>(this IServiceProvider sp, IQueryable<TEntity> query, CancellationToken cancellationToken)
    {
        var service = sp.GetService<IEntityQueryLookupMapper>() ?? new EntityQueryLookupMapperService();

        return service.MapToQueryableLookupAsync(query, cancellationToken);
    }
}
