/*
 * Builds the project, sort, union and unwind steps of a query pipeline, one handler per step, each
 * with a Check pass and a BuildAsync pass. Check yields validation issues lazily. Where a step
 * changes the row shape, Check writes the new ElementType and Dimensions into the stage context,
 * so later steps are checked against that shape. BuildAsync wraps context.Current in a Queryable
 * call (Select, OrderBy/ThenBy, Union/Concat or SelectMany). The project and unwind builders also
 * set that same context state, so the next handler builds against the new row type.
 */
using System.Linq.Expressions;
using System.Reflection;

namespace BuildingBlocks.CommonLinq.V1.CommonLinqQueryPipeline;

/// <summary>
/// Turns each row into a new object whose members are named fields. Each field comes from a member
/// path (From), a formula string (Expr) or a prebuilt Expression. The row type is ProjectType when
/// it is given, or else a runtime type created from the field names and types.
/// </summary>
internal sealed class ProjectTransformHandler : IBuiltInTransformHandler
{
    /// <summary>
    /// Check is an iterator, so nothing here runs, and the context is not changed, until the caller
    /// enumerates it to the end.
    /// </summary>
    public IEnumerable<CommonLinqQueryPipelineIssue> Check(
        QueryTransformDefinition transform,
        ICommonLinqQueryPipelineStageContext context)
    {
        var project = (ProjectTransform)transform;
        // A transform with no fields but a set Expression is not reported here, and then runs the
        // field loop zero times.
        if (project.Fields.Count == 0 && project.Expression == null)
        {
            yield return new CommonLinqQueryPipelineIssue(
                "project-empty",
                "Project has no fields; it is a no-op.",
                Severity: CommonLinqQueryPipelineIssueSeverity.Warning);
            yield break;
        }

        // Uses the default comparer, which is case-sensitive, so "Total" and "total" count as two
        // distinct fields.
        var names = new HashSet<string>();
        var valid = true;
        foreach (var field in project.Fields)
        {
            if (string.IsNullOrWhiteSpace(field.Name))
            {
                yield return new CommonLinqQueryPipelineIssue(
                    "projection-name-empty",
                    "Projection field Name is required.");
                valid = false;
                continue;
            }

            // A duplicate is reported but the loop does not skip it, so its source is still
            // checked and may add more issues.
            if (!names.Add(field.Name))
            {
                yield return new CommonLinqQueryPipelineIssue(
                    "projection-duplicate-name",
                    $"Duplicate projection field '{field.Name}'.");
                valid = false;
            }

            var hasPath = !string.IsNullOrWhiteSpace(field.From);
            var hasExpr = !string.IsNullOrWhiteSpace(field.Expr);
            var hasExpression = field.Expression != null;
            // A field that carries only a prebuilt Expression skips the exactly-one rule. Once
            // From or Expr is set, exactly one of them must be set, whether or not an Expression
            // is also present.
            if (!hasExpression || hasExpr || hasPath)
            {
                if (hasPath == hasExpr)
                {
                    yield return new CommonLinqQueryPipelineIssue(
                        "projection-source-invalid",
                        $"Projection field '{field.Name}' must set exactly one of From or Expr.");
                    valid = false;
                    continue;
                }
            }

            // From takes precedence over Expression here, matching the order ComputeBodies uses.
            if (hasPath)
            {
                var path = CommonLinqQueryPipelineMemberPath.ResolveField(
                    context,
                    context.ElementType,
                    field.From!);
                if (CommonLinqQueryPipelineMemberPath.TryGetPathType(context.ElementType, path) is null)
                {
                    yield return new CommonLinqQueryPipelineIssue(
                        "projection-field-not-found",
                        $"Projection field '{field.Name}' path '{field.From}' was not found on {context.ElementType.Name}.");
                    valid = false;
                }
            }
            else if (!hasExpression)
            {
                string? issue = null;
                // The message is captured and yielded after the try, because C# does not allow
                // yield return inside a try block that has a catch clause.
                try
                {
                    // The trial parse uses a fresh parameter and no constants, only to see whether
                    // the formula builds against the current row type.
                    _ = Parse(
                        field.Expr!,
                        Expression.Parameter(context.ElementType, "x"),
                        null);
                }
                catch (Exception ex)
                {
                    issue = ex.Message + ex.StackTrace;
                }
                if (issue is not null)
                {
                    yield return new CommonLinqQueryPipelineIssue(
                        "projection-expr-invalid",
                        $"Projection field '{field.Name}' expression is invalid: {issue}");
                    valid = false;
                }
            }
        }

        // The cast assumes the concrete stage context; Check updates ElementType and Dimensions so
        // later steps are checked against the projected row shape, but only when every field
        // passed and there is at least one, since BuildAsync leaves the rows as they are otherwise.
        var mutable = (CommonLinqQueryPipelineStageContext)context;
        if (valid && project.Fields.Count > 0)
        {
            var parameter = Expression.Parameter(context.ElementType, "x");
            var bodies = ComputeBodies(context, project, parameter, null);
            var projectType = string.IsNullOrWhiteSpace(project.ProjectType)
                ? null
                : Type.GetType(project.ProjectType, true);
            // Uses the same dataset-id-based name and field list as BuildAsync, so both passes
            // derive the row shape from the same inputs.
            projectType ??= CommonLinqQueryPipelineRuntimeType.Create(
                context.Dataset.Id + "_project",
                bodies.Select(f => (f.Name, f.Expression.Type)));
            mutable.ElementType = projectType;
            mutable.Dimensions = [.. bodies.Select(f => f.Name)];
        }
    }

    /// <summary>
    /// Returns context.Current untouched when there are no fields, and leaves ElementType and
    /// Dimensions as they are. Otherwise it returns Queryable.Select(current, x =&gt; new T { Name
    /// = body, ... }).
    /// </summary>
    public async Task<Expression> BuildAsync(
        QueryTransformDefinition transform,
        ICommonLinqQueryPipelineStageContext context,
        CancellationToken cancellationToken = default)
    {
        var project = (ProjectTransform)transform;
        if (project.Fields.Count == 0)
            return context.Current;
        // Captured before the context is mutated, because the Select call needs the old row type
        // as its first type argument.
        var sourceType = context.ElementType;
        var parameter = Expression.Parameter(sourceType, "x");
        var bodies = ComputeBodies(context, project, parameter, null);
        var projectType = !string.IsNullOrEmpty(project.ProjectType)
          ? Type.GetType(project.ProjectType, true)
          : null;
        projectType ??= CommonLinqQueryPipelineRuntimeType.Create(
                context.Dataset.Id + "_project",
                bodies.Select(f => (f.Name, f.Expression.Type)));
        var bindings = ExpressionHelper.CreateBindings(bodies, projectType, parameter);
        // Expression.New(Type) needs a parameterless constructor on projectType, and the bindings
        // assign each computed body to its member.
        var lambda = Expression.Lambda(Expression.MemberInit(Expression.New(projectType), bindings), parameter);

        var mutable = (CommonLinqQueryPipelineStageContext)context;
        mutable.ElementType = projectType;
        mutable.Dimensions = [.. bodies.Select(f => f.Name)];
        return Expression.Call(
            typeof(Queryable),
            "Select",
            [sourceType, projectType],
            context.Current,
            Expression.Quote(lambda));
    }

    /// <summary>
    /// Makes one (Name, body) pair per field, in field order, with every body bound to the given
    /// parameter. Each field uses its From path first, then a lambda Expression, then a bare
    /// Expression, then the parsed Expr.
    /// </summary>
    private static IReadOnlyList<(string Name, Expression Expression)> ComputeBodies(
        ICommonLinqQueryPipelineStageContext context,
        ProjectTransform project,
        ParameterExpression parameter,
        Dictionary<string, object>? parameters)
    {
        var list = new List<(string, Expression)>();
        foreach (var field in project.Fields)
        {
            if (!string.IsNullOrWhiteSpace(field.From))
            {
                var path = CommonLinqQueryPipelineMemberPath.ResolveField(context, context.ElementType, field.From!);
                list.Add((field.Name, CommonLinqQueryPipelineMemberPath.BuildPath(parameter, path)));
            }
            else if (field.Expression is LambdaExpression lambda)
                list.Add((field.Name, new ExpressionHelper.ParameterReplacer(lambda.Parameters[0], parameter).Visit(lambda.Body)));
            else if (field.Expression is not null)
                list.Add((field.Name, field.Expression));
            else
                list.Add((field.Name, Parse(field.Expr!, parameter, parameters)));
        }
        return list;
    }

    private static Expression Parse(string expression, ParameterExpression parameter, Dictionary<string, object>? constantsKv)
    {
        return CommonLinqQueryPipelineMemberPath.ParseFormula(parameter, expression, constantsKv);
    }
}

/// <summary>
/// Orders rows by one or more member paths. The row type stays the same, so the context is never
/// mutated.
/// </summary>
internal sealed class SortTransformHandler : IBuiltInTransformHandler
{
    public IEnumerable<CommonLinqQueryPipelineIssue> Check(
        QueryTransformDefinition transform,
        ICommonLinqQueryPipelineStageContext context)
    {
        var sort = (SortTransform)transform;
        if (sort.Fields.Count == 0)
        {
            yield return new CommonLinqQueryPipelineIssue(
                "sort-empty",
                "Sort has no fields; it is a no-op.",
                Severity: CommonLinqQueryPipelineIssueSeverity.Warning);
            yield break;
        }

        foreach (var field in sort.Fields)
        {
            // Each sort path is resolved and checked on its own, so one issue is yielded for each
            // missing field.
            var path = CommonLinqQueryPipelineMemberPath.ResolveField(context, context.ElementType, field.Field);
            if (CommonLinqQueryPipelineMemberPath.TryGetPathType(context.ElementType, path) is null)
            {
                yield return new CommonLinqQueryPipelineIssue(
                    "sort-field-not-found",
                    $"Sort field '{field.Field}' was not found on {context.ElementType.Name}.");
            }
        }
    }

    public async Task<Expression> BuildAsync(
        QueryTransformDefinition transform,
        ICommonLinqQueryPipelineStageContext context,
        CancellationToken cancellationToken = default)
    {
        var sort = (SortTransform)transform;
        if (sort.Fields.Count == 0)
            return context.Current;
        var elementType = context.ElementType;
        var parameter = Expression.Parameter(elementType, "x");
        Expression result = context.Current;
        // The first key starts the ordering and each later key refines it. For example, [A
        // ascending, B descending] becomes OrderBy(x => x.A).ThenByDescending(x => x.B). Calling
        // OrderBy again for a later key would discard the earlier ordering.
        for (var i = 0; i < sort.Fields.Count; i++)
        {
            var field = sort.Fields[i];
            var path = CommonLinqQueryPipelineMemberPath.ResolveField(context, elementType, field.Field);
            var key = CommonLinqQueryPipelineMemberPath.BuildPath(parameter, path);
            var first = i == 0;
            var method = first
                ? (field.Descending ? "OrderByDescending" : "OrderBy")
                : (field.Descending ? "ThenByDescending" : "ThenBy");
            var keyLambda = Expression.Lambda(key, parameter);
            // The key type is a generic argument, so each key lambda is typed by its own member
            // type.
            result = Expression.Call(
                typeof(Queryable),
                method,
                [elementType, key.Type],
                result,
                Expression.Quote(keyLambda));
        }

        return result;
    }
}

/// <summary>
/// Appends the rows of another, already built dataset: Union when Distinct is set, which removes
/// duplicates, and Concat otherwise, which keeps them.
/// </summary>
internal sealed class UnionTransformHandler : IBuiltInTransformHandler
{
    public IEnumerable<CommonLinqQueryPipelineIssue> Check(
        QueryTransformDefinition transform,
        ICommonLinqQueryPipelineStageContext context)
    {
        var union = (UnionTransform)transform;
        DatasetBuildState? state = null;
        try
        {
            // An InvalidOperationException from the lookup is treated the same as a missing state
            // and reported as a dataset that is not yet built.
            state = ((CommonLinqQueryPipelineStageContext)context).GetDatasetState(union.DatasetId);
        }
        catch (InvalidOperationException)
        {
        }
        if (state is null)
        {
            yield return new CommonLinqQueryPipelineIssue(
                "union-dataset-not-built",
                $"Union dataset '{union.DatasetId}' is not available before dataset '{context.Dataset.Id}'.");
            yield break;
        }

        // Queryable.Union and Concat take one element type, so both sides must have the identical
        // row type; a subtype or a look-alike runtime type does not match.
        if (state.ElementType != context.ElementType)
        {
            yield return new CommonLinqQueryPipelineIssue(
                "union-element-mismatch",
                $"Union requires the same row type on both datasets: {context.ElementType.Name} vs {state.ElementType.Name}.");
        }
    }

    public async Task<Expression> BuildAsync(
        QueryTransformDefinition transform,
        ICommonLinqQueryPipelineStageContext context,
        CancellationToken cancellationToken = default)
    {
        var union = (UnionTransform)transform;
        var other = context.GetDatasetExpression(union.DatasetId);
        return Expression.Call(
            typeof(Queryable),
            union.Distinct ? "Union" : "Concat",
            [context.ElementType],
            context.Current,
            other);
    }
}
/// <summary>
/// Flattens a collection member, so each item of that collection becomes a row of its own. The item
/// type becomes the new ElementType, and its public instance property names become the Dimensions.
/// </summary>
internal sealed class UnwindTransformHandler : IBuiltInTransformHandler
{
    public IEnumerable<CommonLinqQueryPipelineIssue> Check(
        QueryTransformDefinition transform,
        ICommonLinqQueryPipelineStageContext context)
    {
        var unwind = (UnwindTransform)transform;
        var path = CommonLinqQueryPipelineMemberPath.ResolveField(context, context.ElementType, unwind.Path);
        var pathType = CommonLinqQueryPipelineMemberPath.TryGetPathType(context.ElementType, path);
        if (pathType is null)
        {
            yield return new CommonLinqQueryPipelineIssue(
                "unwind-path-not-found",
                $"Unwind path '{unwind.Path}' was not found on {context.ElementType.Name}.");
            yield break;
        }

        // A path that resolves to a string is rejected here, because GetItemType does not treat
        // string as a collection.
        var itemType = GetItemType(pathType);
        if (itemType is null)
        {
            yield return new CommonLinqQueryPipelineIssue(
                "unwind-not-collection",
                $"Unwind path '{unwind.Path}' is {pathType.Name}, not a collection.");
            yield break;
        }

        var mutable = (CommonLinqQueryPipelineStageContext)context;
        mutable.ElementType = itemType;
        mutable.Dimensions = [.. itemType.GetProperties(BindingFlags.Instance | BindingFlags.Public).Select(p => p.Name)];
    }

    public async Task<Expression> BuildAsync(
        QueryTransformDefinition transform,
        ICommonLinqQueryPipelineStageContext context,
        CancellationToken cancellationToken = default)
    {
        var unwind = (UnwindTransform)transform;
        var sourceType = context.ElementType;
        var path = CommonLinqQueryPipelineMemberPath.ResolveField(context, sourceType, unwind.Path);
        var parameter = Expression.Parameter(sourceType, "x");
        var collectionPath = CommonLinqQueryPipelineMemberPath.BuildPath(parameter, path);
        var itemType = GetItemType(collectionPath.Type)!;

        var mutable = (CommonLinqQueryPipelineStageContext)context;
        mutable.ElementType = itemType;
        mutable.Dimensions = [.. itemType.GetProperties(BindingFlags.Instance | BindingFlags.Public).Select(p => p.Name)];

        // The lambda is given an explicit Func<source, IEnumerable<item>> type so that a member
        // typed as, for example, List<Order> still fits SelectMany's collection selector, which
        // expects IEnumerable<Order>.
        return Expression.Call(
            typeof(Queryable),
            "SelectMany",
            [sourceType, itemType],
            context.Current,
            Expression.Quote(Expression.Lambda(
                typeof(Func<,>).MakeGenericType(sourceType, typeof(IEnumerable<>).MakeGenericType(itemType)),
                collectionPath, parameter)));
    }

    /// <summary>
    /// Returns the element type of a collection, or null. For example, List&lt;Order&gt; gives
    /// Order, IEnumerable&lt;int&gt; gives int, string gives null, and a type that implements only
    /// non-generic IEnumerable gives null.
    /// </summary>
    private static Type? GetItemType(Type type)
    {
        if (type == typeof(string) || !typeof(System.Collections.IEnumerable).IsAssignableFrom(type))
            return null;
        // IEnumerable<T> itself is checked first because GetInterfaces on that interface type does
        // not list the interface itself.
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>))
            return type.GetGenericArguments()[0];
        return type.GetInterfaces()
            .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))?.
            GetGenericArguments()[0];
    }
}
