/*
 * Applies Queryable.Skip then Take to the current query at the transform's position, and keeps the
 * element type. Check reports negative values as issues and warns when neither value is set. Skip
 * comes before Take, so Skip 10 with Take 5 gives rows 11 to 15 of the incoming sequence.
 */
using System.Linq.Expressions;

namespace BuildingBlocks.CommonLinq.V1.CommonLinqQueryPipeline;

/// <summary>
/// Handles the built-in `page` transform: Queryable.Skip/Take at the point it
/// appears, which gives intermediate tail/page behavior.
/// </summary>
internal sealed class PageTransformHandler : IBuiltInTransformHandler
{
    public IEnumerable<CommonLinqQueryPipelineIssue> Check(
        QueryTransformDefinition transform,
        ICommonLinqQueryPipelineStageContext context)
    {
        var page = (PageTransform)transform;
        // A relational pattern is false for null, so values that aren't set pass this test.
        if ((page.Skip is < 0) || (page.Take is < 0))
        {
            yield return new CommonLinqQueryPipelineIssue(
                "page-negative","Page Skip/Take cannot be negative.");
        }

        if (page.Skip is null && page.Take is null)
        {
            yield return new CommonLinqQueryPipelineIssue(
                "page-empty","Page has neither Skip nor Take; it is a no-op.",
                Severity: CommonLinqQueryPipelineIssueSeverity.Warning);
        }
    }

    public async Task<Expression> BuildAsync(
        QueryTransformDefinition transform,
        ICommonLinqQueryPipelineStageContext context,
        CancellationToken cancellationToken = default)
    {
        var page = (PageTransform)transform;
        Expression current = context.Current;
        // Skip 0 is left out as a no-op, and negative values emit nothing.
        if (page.Skip is > 0)
        {
            current = Expression.Call(typeof(Queryable),"Skip",[context.ElementType],current,
                Expression.Constant(page.Skip.Value));
        }

        // Take 0 is kept and gives an empty result; a negative Take emits no call.
        if (page.Take is >= 0)
        {
            current = Expression.Call(typeof(Queryable),"Take",[context.ElementType],current,
                Expression.Constant(page.Take.Value));
        }

        return current;
    }
}
