/*
 * Runs a built pipeline by compiling it to a delegate and invoking it dynamically, after checking
 * that the supplied root queryables match the pipeline's declared roots in count and element type.
 * Row-producing and single-row pipelines have separate entry points, and each rejects the other
 * kind. Arguments are the parameter values followed by the roots, so their order must match the
 * compiled delegate's signature.
 */
using System.Linq.Expressions;

namespace BuildingBlocks.CommonLinq.V1.CommonLinqQueryPipeline;
public static class CommonLinqQueryPipelineBuildResultExtensions {
    public static IQueryable Execute(
        this CommonLinqQueryPipelineBuildResult result,
        object[] param,
        params IQueryable[] roots) {

        // Parameter values come first, then roots: param [a] with roots [q1, q2] gives args [a,
        // q1, q2].
        object[] args = [.. param, .. roots];
        result.ValidateRoots(roots);
        if (result.IsSingleRow) {
            throw new InvalidOperationException(
                "Pipeline produces a single row; use ExecuteSingle instead.");
        }

        return (IQueryable)result.Compile()
            .DynamicInvoke(args)!;
    }

    /// <summary>
    /// Typed wrapper; the cast throws if the produced queryable is not an IQueryable&lt;T&gt;.
    /// </summary>
    public static IQueryable<T> Execute<T>(
        this CommonLinqQueryPipelineBuildResult result,
        object[] param,
        params IQueryable[] roots)
        => (IQueryable<T>)result.Execute(param, roots);

    public static T ExecuteSingle<T>(
        this CommonLinqQueryPipelineBuildResult result,
        object[] param,
        params IQueryable[] roots) {

        result.ValidateRoots(roots);
        if (!result.IsSingleRow) {
            throw new InvalidOperationException(
                "Pipeline produces rows; use Execute instead.");
        }

        object[] args = [.. param, .. roots];
        return (T)result.Compile()
            .DynamicInvoke(args)!;
    }

    public static int ExecuteCount(
        this CommonLinqQueryPipelineBuildResult result,
        params IQueryable[] roots) {

        result.ValidateRoots(roots);
        // The count delegate receives only the roots, with no parameter values.
        return (int)result.CompileCount()
            .DynamicInvoke(roots.Cast<object>().ToArray())!;
    }

    private static void ValidateRoots(
        this CommonLinqQueryPipelineBuildResult result,
        object[] roots) {

        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(roots);

        if (roots.Length != result.Roots.Count) {
            throw new ArgumentException(
                $"Expected {result.Roots.Count} root queryable(s) ({string.Join(", ", result.Roots.Select(r => r.DatasetId))}) but got {roots.Length}.",
                nameof(roots));
        }

        // Roots match by position, and an element type is accepted when assignable, so a root
        // declared for a base type takes a queryable of a derived type.
        for (int i = 0; i < roots.Length; i++) {
            if (roots[i] is IQueryable queryable) {
                if (!result.Roots[i].ElementType.IsAssignableFrom(queryable.ElementType)) {
                    throw new ArgumentException(
                        $"Root '{result.Roots[i].DatasetId}' expects IQueryable<{result.Roots[i].ElementType.Name}> but got IQueryable<{queryable.ElementType.Name}>.",
                        nameof(roots));
                }
            } else if (roots[i]?.GetType() is { } actualType
                && !result.Roots[i].ElementType.IsAssignableFrom(actualType)) {
                throw new ArgumentException(
                    $"Root '{result.Roots[i].DatasetId}' expects {result.Roots[i].ElementType.Name} but got {actualType.Name}.",
                    nameof(roots));
            }
        }
    }
}
