namespace BuildingBlocks.CommonLinq.V1.CommonLinqQueryPipeline;

using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Handles <see cref="FilterPredicateTransform"/> by converting it into a LINQ <c>Where</c> expression.
/// </summary>
internal sealed class FilterPredicateTransformHandler : IBuiltInTransformHandler
{
    /// <summary>
    /// Checks the <seealso cref="FilterPredicateTransform"/> transform.
    /// </summary>
    /// <param name="transform">The transform to validate.</param>
    /// <param name="context">The stage context providing access to pipeline elements.</param>
    /// <returns>An empty sequence of issues (the filter transform has no special requirements).</returns>
    public IEnumerable<CommonLinqQueryPipelineIssue> Check(QueryTransformDefinition transform, ICommonLinqQueryPipelineStageContext context)
    {
        // Both branches return an empty sequence, so a filter never reports an issue, whatever
        // transform is passed in.
        if (transform is not FilterPredicateTransform _)
        {
            return [];
        }

        return [];
    }

    /// <summary>
    /// Builds the filter transform by translating the predicate into a <c>Where</c> expression.
    /// </summary>
    /// <param name="transform">The <seealso cref="FilterPredicateTransform"/> to build.</param>
    /// <param name="context">The stage context containing the current expression and element type.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>An expression wrapping the input with a <see cref="Queryable.Where{TSource}(IQueryable{TSource}, Expression{Func{TSource, bool}})"/> call.</returns>
    public async Task<Expression> BuildAsync(QueryTransformDefinition transform, ICommonLinqQueryPipelineStageContext context, CancellationToken cancellationToken = default)
    {
        // The cast throws InvalidCastException if the transform is not a FilterPredicateTransform;
        // callers must route only filter transforms here. The predicate is applied to
        // context.Current over context.ElementType, so the element type must match the current
        // sequence.
        return CommonLinqQueryPipelineFilterBuilder.BuildWhere(context.Current, context.ElementType, ((FilterPredicateTransform)transform).Predicate);
    }
}
