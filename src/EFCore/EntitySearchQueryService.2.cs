using System.Reflection;
using BuildingBlocks.Core.Attributes;
using FilterRuleSet = App.Grpc.Protobuf.Common.v1.DTO.FilterRuleSet;
using FilterRulesValue = App.Grpc.Protobuf.Common.v1.DTO.FilterRulesValue;
using FilterRule = App.Grpc.Protobuf.Common.v1.DTO.FilterRule;

namespace BuildingBlocks.EFCore;

public class EntitySearchQueryService : IEntitySearchQuery
{
    /// <summary>
    /// Builds one rule for each property marked QuerySearchable, all joined with OR. Each rule uses
    /// the attribute's own Condition as its operator and the whole search text as its value.
    /// </summary>
    public Task<IQueryable<TEntity>> ApplySearchQueryAsync<TEntity>(IQueryable<TEntity> query, string search, CancellationToken cancellationToken = default)
    {
        // Blank or whitespace search text returns the query as it is.
        if (string.IsNullOrWhiteSpace(search)) return Task.FromResult(query);

        var qry = new FilterRuleSet { Condition = nameof(ConditionType.OR) };

        // filter by the properties
        var entityProperties = typeof(TEntity).GetProperties().Where(f => f.GetCustomAttribute<QuerySearchableAttribute>() is not null);
        foreach (var property in entityProperties)
        {
            // The null-forgiving operator holds because the Where clause above kept only
            // properties that carry the attribute.
            var attr = property.GetCustomAttribute<QuerySearchableAttribute>()!;
            qry.Rules.Add(new FilterRulesValue
            {
                Rule = new FilterRule
                {
                    Field = property.Name,
                    Operator = attr.Condition,
                    Value = search,
                }
            });
        }

        return Task.FromResult(query);
    }
}

public static class EntitySearchQueryExtensions
{
    /// <summary>
    /// Uses the registered IEntitySearchQuery, or the default service when none is registered.
    /// </summary>
    public static Task<IQueryable<TEntity>> ApplySearchAsync<TEntity>(this IServiceProvider sp, IQueryable<TEntity> query, string search, CancellationToken cancellationToken)
    {
        var service = sp.GetService<IEntitySearchQuery>() ?? new EntitySearchQueryService();

        return service.ApplySearchQueryAsync(query, search, cancellationToken);
    }
}
