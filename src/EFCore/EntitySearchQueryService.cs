/*
 * Turns a free-text search string into one OR-combined filter over every property of the entity
 * that carries QuerySearchableAttribute, then applies it to the query through ApplyFilters. Each
 * rule takes its operator from that attribute's Condition and its value from the search text. A
 * null, empty or whitespace search returns the query unchanged. The IServiceProvider extension
 * uses a registered IEntitySearchQuery when there is one and otherwise builds a new
 * EntitySearchQueryService.
 */
using System.Linq.Expressions;
using System.Reflection;
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.Core.Attributes;
using BuildingBlocks.EFCore.EFQuery;

namespace BuildingBlocks.EFCore;

public partial class EntitySearchQueryService : IEntitySearchQuery
{
    public Task<IQueryable<TEntity>> ApplySearchQueryAsync<TEntity>(IQueryable<TEntity> query, string search, CancellationToken cancellationToken = default) where TEntity : class
    {
        if (string.IsNullOrWhiteSpace(search))
            return Task.FromResult(query);
        // OR makes a row match when any one searchable property matches; with properties Name and
        // Code and search "abc", the set holds Name/abc and Code/abc, and a row is kept if either
        // holds.
        FilterRuleSet filterRuleSet = new() { Condition = "OR" };
        var propertyInfos = typeof(TEntity).GetProperties().Where(f => Attribute.GetCustomAttribute(f, typeof(QuerySearchableAttribute)) is not
            null).ToList();
        foreach (var propertyInfo in propertyInfos)
        {
            var attribute = Attribute.GetCustomAttribute(propertyInfo, typeof(QuerySearchableAttribute)) as QuerySearchableAttribute;
            if (attribute == null) continue;
            var filterRule = new FilterRule
            {
                Field = propertyInfo.Name,
                Operator = attribute.Condition,
                Value = search
            };
            filterRuleSet.Rules.Add(new FilterRulesValue { Rule = filterRule });
        }
        return Task.FromResult(query.ApplyFilters(filterRuleSet));
    }
}

public static partial class EntitySearchQueryExtensions
{
    extension(IServiceProvider sp)
    {
        public Task<IQueryable<TEntity>> ApplySearchAsync<TEntity>(IQueryable<TEntity> query, string search, CancellationToken cancellationToken) where TEntity : class =>
            (sp.GetService(typeof(IEntitySearchQuery)) as IEntitySearchQuery ?? new EntitySearchQueryService())
            .ApplySearchQueryAsync(query, search, cancellationToken);
    }
}
