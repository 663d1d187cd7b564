/*
 * Validates a pipeline definition of named datasets and turns it into LINQ expression trees.
 * Datasets are first put in dependency order by a depth-first walk over parent, join and union
 * references. They are then walked in that order: each starts from a source root or its parent's
 * result and passes through its transforms, built-in ones through a type-keyed handler table and
 * custom ones through handlers resolved from the context's services. The same walk only gathers
 * issues in check mode and threads the expression through each handler in build mode. A build
 * checks first, then walks twice, once for the rows and once for a count, and may cache the result
 * under a hash of the definition.
 */
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection;
using App.Grpc.Protobuf.Common.v1.DTO;
using Microsoft.Extensions.DependencyInjection;

namespace BuildingBlocks.CommonLinq.V1.CommonLinqQueryPipeline;

public sealed class CommonLinqQueryPipeline : ICommonLinqQueryPipeline
{
    /// <summary>
    /// Cache size ceiling; reaching it empties the whole cache rather than evicting single entries.
    /// </summary>
    private const int MaxCachedResults = 512;

    /// <summary>
    /// Per-instance cache keyed by the definition hash, shared by all concurrent callers of this
    /// pipeline object.
    /// </summary>
    private readonly ConcurrentDictionary<string, CommonLinqQueryPipelineBuildResult> _cache = new();

    /// <summary>
    /// Built-in handlers looked up by the exact runtime type of a transform, so a subclass of a
    /// listed transform type is not matched. First and last share one handler type but get separate
    /// instances.
    /// </summary>
    private static readonly IReadOnlyDictionary<Type, IBuiltInTransformHandler> BuiltInHandlers =
        new Dictionary<Type, IBuiltInTransformHandler>
        {
            [typeof(FilterTransform)] = new FilterTransformHandler(),
            [typeof(FilterPredicateTransform)] = new FilterPredicateTransformHandler(),
            [typeof(SortTransform)] = new SortTransformHandler(),
            [typeof(PageTransform)] = new PageTransformHandler(),
            [typeof(DistinctTransform)] = new DistinctTransformHandler(),
            [typeof(ProjectTransform)] = new ProjectTransformHandler(),
            [typeof(GroupTransform)] = new GroupTransformHandler(),
            [typeof(JoinTransform)] = new JoinTransformHandler(),
            [typeof(UnionTransform)] = new UnionTransformHandler(),
            [typeof(UnwindTransform)] = new UnwindTransformHandler(),
            [typeof(FirstTransform)] = new FirstLastTransformHandler(),
            [typeof(LastTransform)] = new FirstLastTransformHandler(),
        };

    public async Task<CommonLinqQueryPipelineCheckResult> CanBuildExpressionAsync(
        CommonLinqQueryPipelineDefinition definition,
        ICommonLinqQueryPipelineBuildContext context,
        CommonLinqQueryPipelineBuildOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(context);
        options ??= new CommonLinqQueryPipelineBuildOptions();

        // Issues from the option check, ordering, the walk and output projection all go into this
        // one list in that order.
        var issues = new List<CommonLinqQueryPipelineIssue>();
        CheckOptions(options, context, issues);

        // A null ordering means a structural error was already recorded, so the walk and output
        // checks are skipped entirely.
        var ordered = OrderDatasets(definition, context, issues);
        if (ordered is not null)
        {
            var walk = await WalkDatasetsAsync(definition, context, ordered, build: false, issues, cancellationToken);
            var outputId = ResolveOutputId(definition);
            // The lookup cannot miss: a non-null ordering means any explicit output id exists, and
            // the fallback id is a dataset of the definition.
            var endsSingle = EndsWithSingle(ordered.First(d => d.Id == outputId));
            // A pipeline ending in first/last yields one row, so output binding is not checked; a
            // non-Raw mode then only earns a warning.
            if (endsSingle && options.OutputMode != CommonLinqQueryPipelineOutputMode.Raw)
                issues.Add(new CommonLinqQueryPipelineIssue("output-mode-ignored-single-row",
                    "Output binding (StronglyTyped/DictionaryRows) is skipped for single-row (first/last) pipelines.",
                    Severity: CommonLinqQueryPipelineIssueSeverity.Warning));
            else if (!endsSingle)
            {
                // In check mode the stored dataset has no expression, but its element type is
                // enough for the projection check.
                var output = walk.Datasets[outputId];
                issues.AddRange(CommonLinqQueryPipelineOutputProjection.Check(options, output.ElementType));
            }
        }

        return new CommonLinqQueryPipelineCheckResult { Issues = issues };
    }

    public async Task<CommonLinqQueryPipelineBuildResult> BuildExpressionAsync(
        CommonLinqQueryPipelineDefinition definition,
        ICommonLinqQueryPipelineBuildContext context,
        CommonLinqQueryPipelineBuildOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(context);
        options ??= new CommonLinqQueryPipelineBuildOptions();

        // Sources backed by a concrete query are baked in as constants, so those builds are not cached;
        // nor are prebuilt expressions, whose text hides captured values.
        var cacheable = !options.DisableCache && definition.Datasets.All(d =>
            (d.FromSource is null
            || (context.Sources.TryGetValue(d.FromSource, out var source) && source.DefaultQuery is null))
            && !d.Transforms.Any(t => t is FilterPredicateTransform
                || t is ProjectTransform p && (p.Expression is not null || p.Fields.Any(f => f.Expression is not null))));
        var cacheKey = cacheable ? CommonLinqQueryPipelineDefinitionHasher.Compute(definition, context, options) : null;
        // A cache hit skips validation too, returning the exact result object built earlier.
        if (cacheKey is not null && _cache.TryGetValue(cacheKey, out var cached))
            return cached;

        // Validation runs in full inside every uncached build, and any result that cannot be built
        // becomes an exception carrying all issues.
        var check = await CanBuildExpressionAsync(definition, context, options, cancellationToken);
        if (!check.CanBuild)
            throw new CommonLinqQueryPipelineBuildException(check.Issues);
        // Only warnings from the check reach the result; errors never do, since they abort above.
        var warnings = check.Issues.Where(i => i.Severity == CommonLinqQueryPipelineIssueSeverity.Warning).ToList();

        var issues = new List<CommonLinqQueryPipelineIssue>();
        // The same ordering already succeeded inside the check, which the null-forgiving operator
        // relies on here.
        var ordered = OrderDatasets(definition, context, issues)!;
        var walk = await WalkDatasetsAsync(definition, context, ordered, build: true, issues, cancellationToken);
        var outputId = ResolveOutputId(definition);
        var output = walk.Datasets[outputId];
        var singleRow = EndsWithSingle(ordered.First(d => d.Id == outputId));

        // Build mode stores an expression for every dataset, so the output expression is present.
        var body = output.Expression!;
        var outputElementType = output.ElementType;
        // Output binding applies only to multi-row results and only when the element type differs
        // from the target. For example, rows of an anonymous grouping type with OutputType set to
        // a DTO are rebound to that DTO.
        if (!singleRow && options.OutputMode == CommonLinqQueryPipelineOutputMode.StronglyTyped
            && options.OutputType is not null && options.OutputType != outputElementType)
        {
            body = CommonLinqQueryPipelineOutputProjection.BindToType(body, outputElementType, options.OutputType);
            outputElementType = options.OutputType;
        }
        else if (!singleRow && options.OutputMode == CommonLinqQueryPipelineOutputMode.DictionaryRows
                 && outputElementType != typeof(Dictionary<string, object>))
        {
            body = CommonLinqQueryPipelineOutputProjection.BindToDictionary(body, outputElementType);
            outputElementType = typeof(Dictionary<string, object>);
        }

        // Lambda parameters come in a fixed order: the definition's named parameters first, then
        // one queryable parameter per source root in walk order, so callers must pass arguments in
        // that order.
        var parameters = (definition.Parameters ?? new Dictionary<string, ParameterExpression>())
            .Select(p => p.Value)
            .Concat(walk.RootParameters);

        // A second build walk with sort, paging and first/last removed, so the count covers every
        // matching row rather than one page.
        var countWalk = await WalkDatasetsAsync(definition, context, ordered, build: true, issues, cancellationToken,
            forCount: true);
        var countOutput = countWalk.Datasets[outputId];
        // The count lambda takes only the count walk's own root parameters, which are new
        // parameter objects distinct from those of the row expression.
        var countExpression = Expression.Lambda(
            Expression.Call(typeof(Queryable), nameof(Queryable.Count), new[] {countOutput.ElementType},
                countOutput.Expression!),
            countWalk.RootParameters);

        var result = new CommonLinqQueryPipelineBuildResult
        {
            Expression = Expression.Lambda(body, parameters),
            CountExpression = countExpression,
            Roots = walk.Roots,
            OutputElementType = outputElementType,
            OutputDimensions = output.Dimensions,
            IsSingleRow = singleRow,
            Warnings = warnings,
        };

        if (cacheKey is not null)
        {
            // Reaching the ceiling drops every entry, so after 512 cached builds the next store
            // starts an empty cache.
            if (_cache.Count >= MaxCachedResults)
                _cache.Clear();
            _cache[cacheKey] = result;
        }

        return result;
    }

    /// <summary>
    /// Shared walk: resolves each dataset origin (source root or parent dataset), then runs
    /// each built-in handler. In check mode (<paramref name="build"/>=false) handlers only
    /// verify, without expression surgery.
    /// </summary>
    private static async Task<WalkState> WalkDatasetsAsync(
        CommonLinqQueryPipelineDefinition definition,
        ICommonLinqQueryPipelineBuildContext context,
        IReadOnlyList<QueryDatasetDefinition> ordered,
        bool build,
        List<CommonLinqQueryPipelineIssue> issues,
        CancellationToken cancellationToken,
        bool forCount = false)
    {
        // Fresh state per walk, so the check walk, build walk and count walk never share
        // parameters or dataset results.
        var walk = new WalkState();

        foreach (var dataset in ordered)
        {
            // A derived dataset inherits the source of its parent; the topological order
            // guarantees the parent is already in the walk state.
            var originSource = dataset.FromDatasetId is null
                ? context.Sources[dataset.FromSource!]
                : walk.Datasets[dataset.FromDatasetId].OriginSource;

            var (current, elementType) = GetDatasetStart(dataset, definition, context, walk, build, issues);
            var stage = new CommonLinqQueryPipelineStageContext(
                definition, context, dataset, current, elementType,
                dataset.Dimensions ?? InferDimensions(elementType), walk.Datasets, originSource);

            var index = 0;
            while (index < dataset.Transforms.Count)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var transform = dataset.Transforms[index];
                // Only the count walk skips these; their indices still advance so issues keep
                // pointing at the right transform.
                if (forCount && transform is SortTransform or PageTransform or FirstTransform or LastTransform)
                {
                    index++;
                    continue;
                }

                // Custom transforms are dispatched by their kind to a registered service before
                // the built-in table is consulted.
                if (transform is CustomTransform custom)
                    await ApplyCustomAsync(custom, stage, build, issues, index, cancellationToken);
                else if (!BuiltInHandlers.TryGetValue(transform.GetType(), out var handler))
                    issues.Add(new CommonLinqQueryPipelineIssue("transform-not-implemented",
                        $"Transform '{transform.GetType().Name}' is not implemented yet.", dataset.Id, index));
                else if (build)
                    stage.Current = await handler.BuildAsync(transform, stage, cancellationToken);
                else
                {
                    // In check mode the field allowlist is checked before the handler's own
                    // checks, and both sets of issues get this dataset and index filled in.
                    foreach (var issue in CommonLinqQueryPipelineFieldAllowlist.Check(transform, stage))
                        issues.Add(Stamp(issue, dataset.Id, index));
                    foreach (var issue in handler.Check(transform, stage))
                        issues.Add(Stamp(issue, dataset.Id, index));
                }
                index++;
            }

            // Element type and dimensions are read back from the stage after all transforms, so
            // whatever the handlers left there becomes the dataset's shape for later children,
            // joins and unions.
            walk.Datasets[dataset.Id] = new DatasetBuildState(
                build ? stage.Current : null, stage.ElementType, stage.Dimensions, originSource);
        }

        return walk;
    }

    /// <summary>
    /// Gives a dataset its starting expression and row type: the parent's result, or a source root
    /// with the source's base filter applied.
    /// </summary>
    private static (Expression Expression, Type ElementType) GetDatasetStart(
        QueryDatasetDefinition dataset,
        CommonLinqQueryPipelineDefinition definition,
        ICommonLinqQueryPipelineBuildContext context,
        WalkState walk,
        bool build,
        List<CommonLinqQueryPipelineIssue> issues)
    {
        if (dataset.FromDatasetId is not null)
        {
            var parent = walk.Datasets[dataset.FromDatasetId];
            // In check mode parents carry no expression, so a typed null queryable stands in and
            // handlers still see the right row type.
            return (parent.Expression ?? NullQueryable(parent.ElementType), parent.ElementType);
        }

        var source = context.Sources[dataset.FromSource!];
        var queryableType = typeof(IQueryable<>).MakeGenericType(source.ElementType);
        Expression expression;
        // A source with a concrete query is embedded as a constant, so it never becomes a lambda
        // parameter or a root.
        if (source.DefaultQuery is not null)
            expression = Expression.Constant(source.DefaultQuery, queryableType);
        else if (!build)
            expression = NullQueryable(source.ElementType);
        else
        {
            // Each source-backed dataset gets its own parameter named after the dataset id, added
            // to both lists together so they stay aligned.
            var parameter = Expression.Parameter(queryableType, dataset.Id);
            walk.RootParameters.Add(parameter);
            walk.Roots.Add(new CommonLinqQueryPipelineRoot(dataset.Id, source.ElementType));
            expression = parameter;
        }

        var baseFilter = source.BaseFilter;
        // A base filter applies only when it has at least one rule, and it wraps the root before
        // any transform of the dataset.
        if (baseFilter?.Rules is {Count: > 0})
        {
            if (build)
                expression = CommonLinqQueryPipelineFilterBuilder.BuildWhere(
                    expression, source.ElementType, baseFilter, parameters: definition.Constants!);
            else
                foreach (var issue in CommonLinqQueryPipelineFilterBuilder.Check(
                             source.ElementType, baseFilter, parameters: definition.Constants!))
                    issues.Add(issue with {DatasetId = dataset.Id});
        }

        return (expression, source.ElementType);
    }

    /// <summary>
    /// Typed null constant that lets check mode reason about element types without a real query.
    /// </summary>
    private static Expression NullQueryable(Type elementType)
        => Expression.Constant(null, typeof(IQueryable<>).MakeGenericType(elementType));

    /// <summary>
    /// Runs a custom transform through the first registered handler whose Kind matches; with no
    /// service provider or no match, it records an issue and leaves the stage unchanged, even in
    /// build mode.
    /// </summary>
    private static async Task ApplyCustomAsync(
        CustomTransform custom,
        CommonLinqQueryPipelineStageContext stage,
        bool build,
        List<CommonLinqQueryPipelineIssue> issues,
        int index,
        CancellationToken cancellationToken)
    {
        var handler = stage.BuildContext.Services
            ?.GetServices<IQueryTransformHandler>()
            .FirstOrDefault(h => h.Kind == custom.Kind);
        if (handler is null)
        {
            issues.Add(new CommonLinqQueryPipelineIssue("custom-handler-not-found",
                $"No IQueryTransformHandler registered for kind '{custom.Kind}'.", stage.Dataset.Id, index));
            return;
        }

        if (build)
            stage.Current = await handler.BuildAsync(custom, stage, cancellationToken);
        else
        {
            var check = await handler.CanBuildAsync(custom, stage, cancellationToken);
            foreach (var issue in check.Issues)
                issues.Add(Stamp(issue, stage.Dataset.Id, index));
        }
    }

    /// <summary>
    /// Fills in dataset id and transform index only where the issue lacks them. For example, an
    /// issue already at index 2 stays at 2 when stamped with index 5.
    /// </summary>
    private static CommonLinqQueryPipelineIssue Stamp(CommonLinqQueryPipelineIssue issue, string datasetId, int index)
        => issue with {DatasetId = issue.DatasetId ?? datasetId, TransformIndex = issue.TransformIndex ?? index};

    private static IReadOnlyList<string> InferDimensions(Type elementType)
        => elementType.GetProperties(BindingFlags.Instance | BindingFlags.Public).Select(p => p.Name).ToList();

    /// <summary>
    /// Falls back to the last dataset in definition order, not dependency order. With datasets A, B
    /// and C listed in that order and no output id, C is the output even if it was ordered first.
    /// </summary>
    private static string ResolveOutputId(CommonLinqQueryPipelineDefinition definition)
        => definition.OutputDatasetId ?? definition.Datasets[^1].Id;

    /// <summary>
    /// Only the final transform counts, and a dataset with no transforms is not single-row.
    /// </summary>
    private static bool EndsWithSingle(QueryDatasetDefinition dataset)
        => dataset.Transforms.LastOrDefault() is FirstTransform or LastTransform;

    private static void CheckOptions(
        CommonLinqQueryPipelineBuildOptions options,
        ICommonLinqQueryPipelineBuildContext context,
        List<CommonLinqQueryPipelineIssue> issues)
    {
        // Both checks depend only on options and target, so they run before the definition is
        // looked at.
        if (options.OutputMode == CommonLinqQueryPipelineOutputMode.StronglyTyped && options.OutputType is null)
            issues.Add(new CommonLinqQueryPipelineIssue("output-type-missing",
                "OutputType is required when OutputMode is StronglyTyped."));
        // DictionaryRows with a non-InMemory target is a warning, not an error, so the build still
        // goes ahead.
        if (options.OutputMode == CommonLinqQueryPipelineOutputMode.DictionaryRows
            && context.Target != CommonLinqQueryPipelineTarget.InMemory)
            issues.Add(new CommonLinqQueryPipelineIssue("output-mode-not-translatable",
                "DictionaryRows output cannot be translated by EF/Mongo providers; use it with the InMemory target only.",
                Severity: CommonLinqQueryPipelineIssueSeverity.Warning));
    }

    /// <summary>
    /// Orders the datasets so each parent is built before its children: every <c>Join</c>/<c>Union</c>
    /// transform needs its referenced dataset's final expression up front. Validates that all
    /// source, parent and referenced dataset ids exist and that the origin graph is acyclic.
    /// </summary>
    private static IReadOnlyList<QueryDatasetDefinition>? OrderDatasets(
        CommonLinqQueryPipelineDefinition definition,
        ICommonLinqQueryPipelineBuildContext context,
        List<CommonLinqQueryPipelineIssue> issues)
    {
        if (definition.Datasets is null || definition.Datasets.Count <= 0)
        {
            issues.Add(new CommonLinqQueryPipelineIssue("datasets-empty",
                "Pipeline must contain at least one dataset."));
            return null;
        }

        var byId = new Dictionary<string, QueryDatasetDefinition>();
        foreach (var dataset in definition.Datasets)
        {
            if (string.IsNullOrWhiteSpace(dataset.Id))
                issues.Add(new CommonLinqQueryPipelineIssue("dataset-id-empty", "Dataset Id is required."));
            else if (!byId.TryAdd(dataset.Id, dataset))
                issues.Add(new CommonLinqQueryPipelineIssue("dataset-id-duplicate",
                    $"Duplicate dataset id '{dataset.Id}'.", dataset.Id));
        }

        // Ordering stops early on empty or duplicate ids, because the lookups below assume each id
        // maps to exactly one dataset. Warnings already in the list, such as those of the option
        // check, do not stop it.
        if (issues.Any(i => i.Severity == CommonLinqQueryPipelineIssueSeverity.Error))
            return null;

        // All origin, source and reference checks run for every dataset before returning, so one
        // call reports every such problem at once.
        foreach (var dataset in definition.Datasets)
        {
            var hasSource = !string.IsNullOrWhiteSpace(dataset.FromSource);
            var hasParent = !string.IsNullOrWhiteSpace(dataset.FromDatasetId);
            // Both set or both empty fails; exactly one origin per dataset is required.
            if (hasSource == hasParent)
                issues.Add(new CommonLinqQueryPipelineIssue("dataset-origin-invalid",
                    $"Dataset '{dataset.Id}' must set exactly one of FromSource or FromDatasetId.", dataset.Id));

            if (hasSource && context.Sources.TryGetValue(dataset.FromSource!, out var src))
            {
                // The rows of a default query must be assignable to the declared element type; a
                // subtype of it passes.
                if (src.DefaultQuery is not null && !src.ElementType.IsAssignableFrom(src.DefaultQuery.ElementType))
                    issues.Add(new CommonLinqQueryPipelineIssue("source-element-mismatch",
                        $"Source '{dataset.FromSource}' query rows ({src.DefaultQuery.ElementType.Name}) do not match its element type ({src.ElementType.Name}).",
                        dataset.Id));
            }
            else if (hasSource)
                issues.Add(new CommonLinqQueryPipelineIssue("source-not-found",
                    $"Source '{dataset.FromSource}' was not found in the build context sources.", dataset.Id));

            if (hasParent && !byId.ContainsKey(dataset.FromDatasetId!))
                issues.Add(new CommonLinqQueryPipelineIssue("dataset-parent-not-found",
                    $"Dataset '{dataset.Id}' references unknown parent dataset '{dataset.FromDatasetId}'.", dataset.Id));

            foreach (var join in dataset.Transforms.OfType<JoinTransform>())
                if (!byId.ContainsKey(join.DatasetId))
                    issues.Add(new CommonLinqQueryPipelineIssue("join-dataset-not-found",
                        $"Dataset '{dataset.Id}' joins unknown dataset '{join.DatasetId}'.", dataset.Id));
            foreach (var union in dataset.Transforms.OfType<UnionTransform>())
                if (!byId.ContainsKey(union.DatasetId))
                    issues.Add(new CommonLinqQueryPipelineIssue("union-dataset-not-found",
                        $"Dataset '{dataset.Id}' unions unknown dataset '{union.DatasetId}'.", dataset.Id));
        }

        if (definition.OutputDatasetId is not null && !byId.ContainsKey(definition.OutputDatasetId))
            issues.Add(new CommonLinqQueryPipelineIssue("output-dataset-not-found",
                $"Output dataset '{definition.OutputDatasetId}' was not found."));

        // Every id used as a parent, join target or union target, collected so single-row datasets
        // can be barred from being referenced.
        var referencedIds = new HashSet<string>(
            definition.Datasets.Where(d => d.FromDatasetId is not null).Select(d => d.FromDatasetId!)
                .Concat(definition.Datasets.SelectMany(d => d.Transforms).OfType<JoinTransform>().Select(j => j.DatasetId))
                .Concat(definition.Datasets.SelectMany(d => d.Transforms).OfType<UnionTransform>().Select(u => u.DatasetId)));

        // Visit markers: 0 = on the call stack, 1 = finished.
        bool Visit(
            QueryDatasetDefinition dataset,
            Dictionary<string, QueryDatasetDefinition> byId,
            Dictionary<string, int> state,
            List<QueryDatasetDefinition> ordered,
            List<CommonLinqQueryPipelineIssue> issuesLocal)
        {
            // A finished id returns true at once, so shared ancestors and repeated references are
            // added only once.
            if (state.TryGetValue(dataset.Id, out var value))
            {
                if (value == 1)
                    return true;
                // Meeting an id still on the stack means a cycle. For A from B and B from A: A is
                // marked 0, B is marked 0, then A is met again at 0.
                issuesLocal.Add(new CommonLinqQueryPipelineIssue("dataset-cycle",
                    $"Datasets form a cycle at '{dataset.Id}'.", dataset.Id));
                return false;
            }
            state[dataset.Id] = 0;
            // Ancestors are visited before the dataset itself is added, which yields parents-first
            // order. For B from A and C joining B, the order is A, B, C whatever the listing
            // order.
            foreach (var ancestorId in Ancestors(dataset))
                if (!Visit(byId[ancestorId], byId, state, ordered, issuesLocal))
                    return false;
            state[dataset.Id] = 1;
            ordered.Add(dataset);
            return true;
        }
        
        foreach (var d in definition.Datasets)
            if (referencedIds.Contains(d.Id) && EndsWithSingle(d))
                issues.Add(new CommonLinqQueryPipelineIssue("dataset-scalar-referenced",
                    $"Dataset '{d.Id}' ends with first/last and cannot be referenced by other datasets.", d.Id));
        // A second early return: the walk below assumes every reference resolves and no referenced
        // dataset yields a single row.
        if (issues.Any(i => i.Severity == CommonLinqQueryPipelineIssueSeverity.Error))
            return null;

        var ordered = new List<QueryDatasetDefinition>(byId.Count);
        var state = new Dictionary<string, int>(byId.Count);
        // Each dataset serves as a start point, so unreferenced datasets are ordered too; the
        // first cycle found aborts the whole ordering.
        foreach (var d in definition.Datasets)
            if (!Visit(d, byId, state, ordered, issues))
                return null;
        return ordered;
    }

    /// <summary>
    /// Yields the parent id first, then join and union targets in transform order; the same id may
    /// appear more than once.
    /// </summary>
    internal static IEnumerable<string> Ancestors(QueryDatasetDefinition dataset)
    {
        if (dataset.FromDatasetId is not null)
            yield return dataset.FromDatasetId;
        foreach (var transform in dataset.Transforms)
        {
            if (transform is JoinTransform join) yield return join.DatasetId;
            else if (transform is UnionTransform union) yield return union.DatasetId;
        }
    }

    /// <summary>
    /// Mutable state of one walk: root parameters and roots grow together, and dataset results are
    /// keyed by id.
    /// </summary>
    private sealed class WalkState
    {
        public List<ParameterExpression> RootParameters {get;} = new();
        public List<CommonLinqQueryPipelineRoot> Roots {get;} = new();
        public Dictionary<string, DatasetBuildState> Datasets {get;} = new();
    }
}
