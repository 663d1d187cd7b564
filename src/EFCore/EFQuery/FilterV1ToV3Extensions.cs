/*
 * Combines a request's V3 rule-set filter and its V1 key/value filters into one AND rule set, with
 * the V3 set nested first and the converted V1 rules nested second.
 */
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.Grpcs;

namespace BuildingBlocks.EFCore.EFQuery;

public static class FilterV1ToV3Extensions
{
    /// <summary>
    /// Merges both FiltersV1 and FiltersV3 into a unified FilterRuleSet.
    /// </summary>
    public static FilterRuleSet GetMergedFiltersV1NV3ToV3<TRequest>(this TRequest req)
        where TRequest : class, ICustomGrpcRequestMessageWithFiltersV1, ICustomGrpcRequestMessageWithFiltersV3
    {
        var mergedFilters = new FilterRuleSet { Condition = "AND" };

        if (req.FiltersV3 is not null)
            mergedFilters.Rules.Add(new FilterRulesValue() { RuleSet = req.FiltersV3 });

        var v1Filters = new FilterRuleSet { Condition = "AND" };

        // Each V1 entry becomes one rule with the key as field, the value as value and the
        // operator enum name lowercased; a null Filters map yields no rules.
        foreach (var filter in req.Filters ?? [])
            v1Filters.Rules.Add(
                new FilterRulesValue()
                {
                    Rule = new FilterRule()
                    {
                        Field = filter.Key,
                        Value = filter.Value.Value,
                        Operator = filter.Value.ConOp.ToString().ToLower()
                    }
                });

        // The V1 group is added even when it is empty.
        mergedFilters.Rules.Add(new FilterRulesValue() { RuleSet = v1Filters });

        return mergedFilters;
    }
}
