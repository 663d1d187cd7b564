/*
 * Narrows an entity query to rows whose "id" or "code" field matches the given ids string. It does
 * this by building an OR rule set of two "in" rules and passing it to ApplyFilters. The
 * IServiceProvider extension uses a registered IEntityQueryFilterByIds, or falls back to a new
 * instance of this service. All work is synchronous, and the cancellation token is never read.
 */
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.EFCore.EFQuery;

namespace BuildingBlocks.EFCore;

public partial class EntityQueryFilterByIdsService : IEntityQueryFilterByIds
{
    public Task<IQueryable<TEntity>> QueryFilterByIdsAsync<TEntity>(IQueryable<TEntity> query, string ids, CancellationToken cancellationToken = default) where TEntity : class
    {
        // A null, empty or blank ids string skips filtering and returns the original query as is.
        if (string.IsNullOrWhiteSpace(ids))
            return Task.FromResult(query);
        // With OR, a row matches when either the id rule or the code rule matches.
        FilterRuleSet filterRuleSet = new() { Condition = "OR" };
        var filterRule1 = new FilterRule
        {
            Field = "id",
            Operator = "in",
            Value = ids
        };
        var filterRule2 = new FilterRule
        {
            Field = "code",
            Operator = "in",
            Value = ids
        };
        filterRuleSet.Rules.Add(new FilterRulesValue { Rule = filterRule1 });
        filterRuleSet.Rules.Add(new FilterRulesValue { Rule = filterRule2 });
        return Task.FromResult(query.ApplyFilters(filterRuleSet));
    }
}

public static partial class EntityQueryFilterByIdsExtensions
{
    extension(IServiceProvider sp)
    {
        public Task<IQueryable<TEntity>> QueryFilterByIdsAsync<TEntity>(IQueryable<TEntity> query, string ids, CancellationToken cancellationToken) where TEntity : class =>
            (sp.GetService(typeof(IEntityQueryFilterByIds)) as IEntityQueryFilterByIds ?? new EntityQueryFilterByIdsService())
            .QueryFilterByIdsAsync(query, ids, cancellationToken);

    }
}
