using FilterRuleSet = App.Grpc.Protobuf.Common.v1.DTO.FilterRuleSet;
using FilterRulesValue = App.Grpc.Protobuf.Common.v1.DTO.FilterRulesValue;
using FilterRule = App.Grpc.Protobuf.Common.v1.DTO.FilterRule;
namespace BuildingBlocks.EFCore;

public class EntityQueryFilterByIdsService : IEntityQueryFilterByIds
{
    /// <summary>
    /// Blank or whitespace ids return the query unchanged. Any other value builds an OR rule set
    /// matching the list against both "id" and "code".
    /// </summary>
    public Task<IQueryable<TEntity>> QueryFilterByIdsAsync<TEntity>(IQueryable<TEntity> query, string ids, CancellationToken cancellationToken = default)
    {
        // Checked first so that no rule set is built for an empty, null or whitespace id list.
        if (string.IsNullOrWhiteSpace(ids)) return Task.FromResult(query);

        var qry = new FilterRuleSet { Condition = nameof(ConditionType.OR) };

        // filter ids
        qry.Rules.Add(new FilterRulesValue
        {
            Rule = new FilterRule
            {
                Field = "id",
                Operator = nameof(FilterOperationType.@in),
                Value = ids,
            }
        });
        // The same raw ids string is used for the code match, so one list can hold ids, codes or a
        // mix of both.
        qry.Rules.Add(new FilterRulesValue
        {
            Rule = new FilterRule
            {
                Field = "code",
                Operator = nameof(FilterOperationType.@in),
                Value = ids,
            }
        });

        return Task.FromResult(query);
    }
}

public static class EntityQueryFilterByIdsExtensions
{
    /// <summary>
    /// Uses the registered IEntityQueryFilterByIds when there is one, and otherwise falls back to
    /// the default service.
    /// </summary>
    public static Task<IQueryable<TEntity>> QueryFilterByIdsAsync<TEntity>(this IServiceProvider sp, IQueryable<TEntity> query, string ids, CancellationToken cancellationToken)
    {
        var service = sp.GetService<IEntityQueryFilterByIds>() ?? new EntityQueryFilterByIdsService();

        return service.QueryFilterByIdsAsync(query, ids, cancellationToken);
    }
}
