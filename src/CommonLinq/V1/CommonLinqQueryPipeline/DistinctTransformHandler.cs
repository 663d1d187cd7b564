/*
 * Handles the distinct transform. With no fields, it applies Queryable.Distinct to whole elements;
 * otherwise it applies DistinctBy to a key built from the listed fields. Check reports too many
 * fields and any field whose resolved path does not exist on the element type. BuildAsync uses the
 * member path directly as the key for one field, and a generated key type with one property per
 * field for several.
 */
using System.Linq.Expressions;
using BuildingBlocks.CommonLinq.V1;

namespace BuildingBlocks.CommonLinq.V1.CommonLinqQueryPipeline;

internal sealed class DistinctTransformHandler : IBuiltInTransformHandler
{
    public IEnumerable<CommonLinqQueryPipelineIssue> Check(QueryTransformDefinition transform,
        ICommonLinqQueryPipelineStageContext context)
    {
        var distinct = (DistinctTransform)transform;
        if (distinct.Fields == null || distinct.Fields.Count == 0)
            yield break;

        // This issue does not end the check; the warning and the field checks still follow, and
        // BuildAsync does not enforce the limit itself.
        if (distinct.Fields.Count > 7)
            yield return new CommonLinqQueryPipelineIssue("distinct-key-too-many",
                "Distinct supports at most 7 fields.");

        // Outside the InMemory target the warning is always raised, because DistinctBy may not
        // translate on EF/Mongo providers.
        if (context.BuildContext.Target != CommonLinqQueryPipelineTarget.InMemory)
            yield return new CommonLinqQueryPipelineIssue(
                "distinct-fields-may-not-translate",
                "Distinct over fields uses DistinctBy, which EF/Mongo providers may not translate; prefer group for server-side execution.",
                Severity: CommonLinqQueryPipelineIssueSeverity.Warning);

        foreach (var field in distinct.Fields)
        {
            var path = CommonLinqQueryPipelineMemberPath.ResolveField(context, context.ElementType, field);
            if (CommonLinqQueryPipelineMemberPath.TryGetPathType(context.ElementType, path) == null)
                yield return new CommonLinqQueryPipelineIssue("distinct-field-not-found",
                    $"Distinct field '{field}' was not found on {context.ElementType.Name}.");
        }
    }

    public async Task<Expression> BuildAsync(QueryTransformDefinition transform,
        ICommonLinqQueryPipelineStageContext context, CancellationToken cancellationToken = default)
    {
        var distinct = (DistinctTransform)transform;
        if (distinct.Fields == null || distinct.Fields.Count == 0)
            return Expression.Call(typeof(Queryable), nameof(Queryable.Distinct),
                new[] {context.ElementType}, context.Current);

        var parameter = Expression.Parameter(context.ElementType, "x");
        Expression keySelector;
        // With a single field, the member path itself is the key; for example, "Customer.Id" gives
        // x => x.Customer.Id and no key type is created.
        if (distinct.Fields.Count == 1)
        {
            keySelector = CommonLinqQueryPipelineMemberPath.BuildPath(parameter,
                CommonLinqQueryPipelineMemberPath.ResolveField(context, context.ElementType, distinct.Fields[0]));
        }
        else
        {
            // All fields share one taken set, so fields whose last segments match, such as
            // "Customer.Id" and "Product.Id", go through MakeUnique against the names already used
            // before they name the key properties.
            var taken = new HashSet<string>();
            var members = distinct.Fields.Select(field =>
            {
                var path = CommonLinqQueryPipelineMemberPath.ResolveField(context, context.ElementType, field);
                return (Name: CommonLinqQueryPipelineMemberPath.MakeUnique(path.Split('.').Last(), taken),
                    Value: CommonLinqQueryPipelineMemberPath.BuildPath(parameter, path));
            }).ToList();

            // Each member is bound to the property of the same name on the generated type, so the
            // names passed to Create must match the ones looked up here.
            var keyType = CommonLinqQueryPipelineKeyType.Create(members.Select(m => (m.Name, m.Value.Type)).ToList());
            keySelector = Expression.MemberInit(Expression.New(keyType),
                members.Select(m => Expression.Bind(keyType.GetProperty(m.Name)!, m.Value)));
        }

        // The generic arguments are the element type and the key's type, whether that key is a
        // single member path or the generated key type.
        return Expression.Call(typeof(Queryable), nameof(Queryable.DistinctBy),
            new[] {context.ElementType, keySelector.Type}, context.Current,
            Expression.Quote(Expression.Lambda(keySelector, parameter)));
    }
}
