/*
 * Turns a FilterRuleSet into a Queryable.Where call on an expression tree, and checks the rule set
 * before that happens. Check reports three kinds of problem: an element type that is not a class,
 * an empty rule set (as a warning), and any rule value written as "@name" whose name has no
 * supplied value, searching nested rule sets too. BuildWhere fills in "@name" values on a copy of
 * the rule set, gets a lambda from the generic ApplyGroupFilter through reflection, and wraps that
 * lambda in Where. FilterTransformHandler calls both methods, using the stage context's element
 * type and the definition's Constants as the parameter map.
 */
using System.Linq.Expressions;
using BuildingBlocks.EFCore.EFQuery;
using App.Grpc.Protobuf.Common.v1.DTO;

namespace BuildingBlocks.CommonLinq.V1.CommonLinqQueryPipeline;

internal static class CommonLinqQueryPipelineFilterBuilder
{
    /// <summary>
    /// The lookup runs once, when the type is first used. Single throws unless exactly one generic
    /// method definition named ApplyGroupFilter takes a single FilterRuleSet, so an ambiguous or
    /// missing overload makes this class fail to initialize.
    /// </summary>
    private static readonly System.Reflection.MethodInfo ApplyGroupFilterMethod = typeof(BBEfCoreQueryableExtensions)
        .GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static |
                    System.Reflection.BindingFlags.NonPublic)
        .Single(m => m.Name == nameof(BBEfCoreQueryableExtensions.ApplyGroupFilter) &&
                     m.IsGenericMethodDefinition &&
                     m.GetParameters() is { Length: 1 } parameters &&
                     parameters[0] is { } parameter &&
                     parameter.ParameterType == typeof(FilterRuleSet));

    public static IEnumerable<CommonLinqQueryPipelineIssue> Check(
        Type elementType,
        FilterRuleSet filter,
        IReadOnlyDictionary<string, object?>? parameters)
    {
        // Check is lazy, so issues appear only as the caller enumerates them. The three checks do
        // not depend on each other, so one call can yield several issues.
        if (!elementType.IsClass)
            yield return new CommonLinqQueryPipelineIssue("filter-element-not-class",
                $"Filter requires a class element type, got {elementType.Name}.");

        if (filter.Rules.Count == 0)
            yield return new CommonLinqQueryPipelineIssue("filter-empty", "Filter has no rules; it is a no-op.",
                Severity: CommonLinqQueryPipelineIssueSeverity.Warning);

        // Names are not deduplicated, so a name that is missing in two rules produces two issues.
        foreach (var name in FindMissingParameters(filter, parameters))
            yield return new CommonLinqQueryPipelineIssue("filter-param-missing",
                $"Filter references parameter '@{name}' but no value is supplied in definition.Constants.");
    }

    public static Expression BuildWhere(
        Expression current,
        Type elementType,
        FilterRuleSet filter,
        IReadOnlyDictionary<string, object?>? parameters)
    {
        // An empty rule set leaves the query unchanged, which is why Check only gives a warning
        // for it.
        if (filter.Rules.Count == 0)
            return current;

        // Values are filled in on a clone, so the definition keeps its "@name" markers and can be
        // built again with other values.
        var effective = SubstituteParameters(filter, parameters);
        var predicate = ApplyGroupFilterMethod
            .MakeGenericMethod(elementType)
            .Invoke(null, new object?[] {effective});
        // A null result from ApplyGroupFilter reaches the overload below, which returns current
        // unchanged.
        return BuildWhere(current, elementType, (LambdaExpression?)predicate);
    }

    public static Expression BuildWhere(Expression current, Type elementType, Expression? predicate)
    {
        if (predicate == null)
            return current;

        // Quote keeps the predicate as an expression tree, which is what Queryable.Where expects,
        // so the provider can translate it.
        return Expression.Call(typeof(Queryable), nameof(Queryable.Where),
            new[] {elementType}, current, Expression.Quote(predicate));
    }

    private static FilterRuleSet SubstituteParameters(FilterRuleSet filter,
        IReadOnlyDictionary<string, object?>? parameters)
    {
        // With no map, the original filter is returned without a clone, and any "@name" values
        // stay as literal text.
        if (parameters == null || parameters.Count == 0)
            return filter;

        var clone = filter.Clone();
        SubstituteRuleValues(clone, parameters);
        return clone;
    }

    private static void SubstituteRuleValues(FilterRuleSet ruleSet, IReadOnlyDictionary<string, object?> parameters)
    {
        foreach (var item in ruleSet.Rules)
        {
            if (item.ValueCase == FilterRulesValue.ValueOneofCase.RuleSet)
            {
                SubstituteRuleValues(item.RuleSet, parameters);
                continue;
            }

            if (item.Rule == null || !TryGetParameterName(item.Rule.Value, out var name))
                continue;

            if (!parameters.TryGetValue(name, out var value))
                continue;

            // Values become strings. A JsonElement string gives its text without quotes, and other
            // JSON kinds give their raw text; for example, the number 5 gives "5" and an array
            // gives "[1,2]". Other values use ToString, and a null value sets Value to null.
            item.Rule.Value = value is System.Text.Json.JsonElement json
                ? json.ValueKind == System.Text.Json.JsonValueKind.String
                    ? json.GetString() ?? string.Empty
                    : json.GetRawText()
                : value?.ToString();
        }
    }

    private static IEnumerable<string> FindMissingParameters(FilterRuleSet ruleSet,
        IReadOnlyDictionary<string, object?>? parameters)
    {
        foreach (var item in ruleSet.Rules)
        {
            if (item.ValueCase == FilterRulesValue.ValueOneofCase.RuleSet)
            {
                foreach (var nested in FindMissingParameters(item.RuleSet, parameters))
                    yield return nested;

                continue;
            }

            if (TryGetParameterName(item.Rule?.Value, out var name))
            {
                if (parameters?.ContainsKey(name) != true)
                    yield return name;
            }
        }
    }

    private static bool TryGetParameterName(string? value, out string name)
    {
        name = string.Empty;
        // A lone "@" or any value that does not start with '@' counts as a literal; for example,
        // "@id" gives the name "id".
        if (value == null || value.Length <= 1 || !value.StartsWith('@'))
            return false;

        name = value[1..];
        return true;
    }
}

internal sealed class FilterTransformHandler : IBuiltInTransformHandler
{
    public IEnumerable<CommonLinqQueryPipelineIssue> Check(QueryTransformDefinition transform,
        ICommonLinqQueryPipelineStageContext context)
        => CommonLinqQueryPipelineFilterBuilder.Check(context.ElementType,
            ((FilterTransform)transform).Filter, parameters: context.Definition.Constants!);

    public async Task<Expression> BuildAsync(QueryTransformDefinition transform,
        ICommonLinqQueryPipelineStageContext context, CancellationToken cancellationToken = default)
        => CommonLinqQueryPipelineFilterBuilder.BuildWhere(context.Current, context.ElementType,
            ((FilterTransform)transform).Filter, parameters: context.Definition.Constants!);
}
