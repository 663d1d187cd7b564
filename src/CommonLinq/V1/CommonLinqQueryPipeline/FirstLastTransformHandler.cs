namespace BuildingBlocks.CommonLinq.V1.CommonLinqQueryPipeline;

using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Handles the <see cref="FirstTransform"/> and <see cref="LastTransform"/> transforms by converting them into
/// LINQ <c>First</c>, <c>FirstOrDefault</c>, <c>Last</c> or <c>LastOrDefault</c> expressions.
/// </summary>
internal sealed class FirstLastTransformHandler : IBuiltInTransformHandler
{
    /// <summary>
    /// Checks the <seealso cref="FirstTransform"/> or <seealso cref="LastTransform"/> transform.
    /// </summary>
    /// <param name="transform">The transform to validate (must be <seealso cref="FirstTransform"/> or <seealso cref="LastTransform"/>).</param>
    /// <param name="context">The stage context providing access to the dataset and pipeline elements.</param>
    /// <returns>Issues if the transform is not terminal or <seealso cref="LastTransform"/> lacks a preceding sort; otherwise an empty sequence.</returns>
    public IEnumerable<CommonLinqQueryPipelineIssue> Check(QueryTransformDefinition transform, ICommonLinqQueryPipelineStageContext context)
    {
        // The position check compares references, not values, so an equal but distinct transform
        // instance at the end still counts as not terminal.
        var transforms = context.Dataset.Transforms;

        // first/last collapses the query to one row, so it must be terminal.
        if (transforms.Count == 0 || ReferenceEquals(transforms[^1], transform) is false)
        {
            // Not terminal here includes an empty transform list, so a transform that is not in
            // the dataset is always flagged.
            yield return new CommonLinqQueryPipelineIssue(
                "single-row-not-terminal",
                $"Transform '{(transform is FirstTransform ? "first" : "last")}' must be the last transform of the dataset.");
        }

        // EF can't translate last without ordering; flag it without hard-failing client-side queries.
        if (transform is LastTransform && transforms.Take(transforms.Count - 1).Any(t => t is SortTransform) is false)
        {
            // Only transforms before the final position are searched, so a sort placed after this
            // last step does not count. This issue is a warning, unlike the terminal-position
            // issue.
            yield return new CommonLinqQueryPipelineIssue(
                "last-without-sort",
                "Last without a preceding sort is arbitrary; EF also requires an ordering to translate Last.",
                Severity: CommonLinqQueryPipelineIssueSeverity.Warning);
        }
    }

    /// <summary>
    /// Builds the first/last transform by emitting a call to the corresponding <see cref="Queryable"/> method.
    /// </summary>
    /// <param name="transform">The <seealso cref="FirstTransform"/> or <seealso cref="LastTransform"/> to build.</param>
    /// <param name="context">The stage context containing the current expression and element type.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>An expression invoking the appropriate <seealso cref="Queryable.First{TSource}(IQueryable{TSource})"/>,
    /// <seealso cref="Queryable.FirstOrDefault{TSource}(IQueryable{TSource})"/>,
    /// <seealso cref="Queryable.Last{TSource}(IQueryable{TSource})"/>, or
    /// <seealso cref="Queryable.LastOrDefault{TSource}(IQueryable{TSource})"/> method.</returns>
    public async Task<Expression> BuildAsync(QueryTransformDefinition transform, ICommonLinqQueryPipelineStageContext context, CancellationToken cancellationToken = default)
    {
        // A LastTransform without OrDefault falls to the discard arm, so any other transform type
        // also yields "Last".
        var methodName = transform switch
        {
            FirstTransform { OrDefault: true } => "FirstOrDefault",
            FirstTransform => "First",
            LastTransform { OrDefault: true } => "LastOrDefault",
            _ => "Last"
        };

        // The single type argument is the element type, and context.Current must be an IQueryable
        // of that type for a matching Queryable overload to be found. Otherwise Expression.Call
        // throws. The result is a scalar, not a query, which is why this step has to be terminal.
        return Expression.Call(typeof(Queryable), methodName, [context.ElementType], context.Current);
    }
}
