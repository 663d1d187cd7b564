/*
 * Validates and builds a LINQ GroupBy-then-Select stage for the query pipeline, turning rows of
 * the current element type into one row per key combination with named aggregate columns. Check
 * and BuildAsync both call ComputeShape, so both work out the same key and aggregate names, types
 * and output type. Check also replaces the stage context's ElementType and Dimensions with that
 * output shape, so later stages can be validated against it. BuildAsync emits Queryable.GroupBy,
 * then a Queryable.Select into the output type, then an optional Having filter, and updates the
 * context the same way. Aggregates map to Enumerable methods found by reflection or to static SQL
 * Server functions on AppDbContextBase.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using BuildingBlocks.EFCore;

namespace BuildingBlocks.CommonLinq.V1.CommonLinqQueryPipeline;

/// <summary>
/// Executes <see cref="GroupTransform"/>. Keys with more than one field are
/// composed into an anonymous key under <see cref="GroupTransform.GroupKeysType"/>;
/// each aggregate becomes one named member of the generated output type under
/// <see cref="GroupTransform.GroupProjectType"/>.
/// </summary>
internal sealed class GroupTransformHandler : IBuiltInTransformHandler
{
    /// <summary>
    /// Functions the target SQL Server provider can execute
    /// (STRING_AGG, STDEV, STDEVP, VAR, VARP, CHECKSUM_AGG).
    /// </summary>
    private static readonly ISet<QueryAggregateOp> EfOnlyOps = new HashSet<QueryAggregateOp>
    {
        QueryAggregateOp.StringAgg, QueryAggregateOp.StDev, QueryAggregateOp.StDevP,
        QueryAggregateOp.Var, QueryAggregateOp.VarP, QueryAggregateOp.ChecksumAgg
    };

    /// <summary>
    /// Name is the unique output column name, taken from the last path segment. Path is the
    /// resolved member path. Type is the member's type, or object when it cannot be resolved.
    /// </summary>
    private sealed record GroupKey(string Name, string Path, Type Type);
    /// <summary>
    /// As is the unique output name. Path holds the resolved field and Expr holds the formula, and
    /// at most one of them is set. ValueType is null only when the aggregate has no source, which
    /// is how BuildAggregate tells plain Count apart.
    /// </summary>
    private sealed record GroupAggregate(string As, QueryAggregateOp Op, string? Path,
        string? Expr, Type? ValueType, string? Separator);

    /// <summary>
    /// Check is an iterator, so none of its work, including the context update at the end, runs
    /// until the caller enumerates it. That update happens only when enumeration reaches the end
    /// and no blocking issue was found.
    /// </summary>
    public IEnumerable<CommonLinqQueryPipelineIssue> Check(QueryTransformDefinition transform, ICommonLinqQueryPipelineStageContext context)
    {
        // The cast throws InvalidCastException if the handler is given any other transform type.
        var group = (GroupTransform)transform;
        var valid = true;

        // An empty key list is only a warning and leaves valid unchanged; BuildAsync then groups
        // every row under the constant 1.
        if (group.Keys.Count == 0)
            yield return new CommonLinqQueryPipelineIssue("group-keys-empty", "Group requires at least one key.", Severity: CommonLinqQueryPipelineIssueSeverity.Warning);
        if (group.Keys.Count > 7)
        {
            yield return new CommonLinqQueryPipelineIssue("group-key-too-many", "Group supports at most 7 keys.");
            valid = false;
        }
        foreach (var key in group.Keys)
        {
            var path = CommonLinqQueryPipelineMemberPath.ResolveField(context, context.ElementType, key);
            if (CommonLinqQueryPipelineMemberPath.TryGetPathType(context.ElementType, path) is null)
            {
                yield return new CommonLinqQueryPipelineIssue("group-key-not-found", $"Group key '{key}' was not found on {context.ElementType.Name}.");
                valid = false;
            }
        }

        // Each aggregate stops at its first structural error through continue, so later checks
        // never see an aggregate without a usable op or source.
        foreach (var aggregate in group.Aggregates)
        {
            if (string.IsNullOrWhiteSpace(aggregate.As))
            {
                yield return new CommonLinqQueryPipelineIssue("group-aggregate-name-empty", "Aggregate output name (As) is required.");
                valid = false;
            }
            if (!TryParseOp(aggregate.Op, out var op))
            {
                yield return new CommonLinqQueryPipelineIssue("group-aggregate-op-invalid", $"Aggregate '{aggregate.As}' has unknown op '{aggregate.Op}' (expected one of {string.Join(", ", Enum.GetNames<QueryAggregateOp>())}).");
                valid = false;
                // Without a parsed op, none of the later source or type checks can be done.
                continue;
            }

            var hasField = !string.IsNullOrWhiteSpace(aggregate.Field);
            var hasExpr = !string.IsNullOrWhiteSpace(aggregate.Expr);
            if (hasField && hasExpr)
            {
                yield return new CommonLinqQueryPipelineIssue("group-aggregate-source-invalid", $"Aggregate '{aggregate.As}' must set at most one of Field or Expr.");
                valid = false;
                continue;
            }
            // Count is the only op allowed without a source; it then counts all rows in the group.
            if (op != QueryAggregateOp.Count && !hasField && !hasExpr)
            {
                yield return new CommonLinqQueryPipelineIssue("group-aggregate-field-missing", $"Aggregate '{aggregate.As}' ({op}) requires Field or Expr.");
                valid = false;
                continue;
            }

            // There is no continue here, so the type checks below still run and may add further
            // issues for the same aggregate.
            if (EfOnlyOps.Contains(op) && context.BuildContext.Target != CommonLinqQueryPipelineTarget.EntityFramework)
            {
                yield return new CommonLinqQueryPipelineIssue("group-aggregate-ef-only", $"Aggregate '{aggregate.As}' ({op}) maps to a SQL Server function and only supports the EntityFramework target.");
                valid = false;
            }

            // For a Field source, an unknown member produces an error. For an Expr source, a
            // formula that fails to parse produces the exception message. A null result with no
            // error means the aggregate has no source.
            var valueType = ResolveValueType(context, aggregate, hasField, out var exprValidationError);
            if (exprValidationError is not null)
            {
                yield return new CommonLinqQueryPipelineIssue("group-aggregate-value-invalid", $"Aggregate '{aggregate.As}': {exprValidationError}");
                valid = false;
                continue;
            }

            // StringAgg/StDev/StDevP/Var/VarP/ChecksumAgg are SQL Server
            // aggregate functions, not LINQ operators.
            if (valueType is not null)
            {
                // Inside this switch, continue moves on to the next aggregate. Only Sum, Avg, Min
                // and Max break out to the overload lookup below; Count and CountDistinct take the
                // default branch and need no type check.
                switch (op)
                {
                    case QueryAggregateOp.StringAgg:
                        if (valueType != typeof(string))
                        {
                            yield return new CommonLinqQueryPipelineIssue("group-aggregate-type-invalid", $"Aggregate '{aggregate.As}': StringAgg requires a string Field/Expr, got {valueType.Name}.");
                            valid = false;
                        }
                        continue;
                    case QueryAggregateOp.StDev:
                    case QueryAggregateOp.StDevP:
                    case QueryAggregateOp.Var:
                    case QueryAggregateOp.VarP:
                    case QueryAggregateOp.ChecksumAgg:
                        // IsNumeric removes Nullable first, so an int? field passes just as int
                        // does.
                        if (!IsNumeric(valueType))
                        {
                            yield return new CommonLinqQueryPipelineIssue("group-aggregate-type-invalid", $"Aggregate '{aggregate.As}': {op} requires a numeric Field/Expr, got {valueType.Name}.");
                            valid = false;
                        }
                        continue;
                    case QueryAggregateOp.Sum:
                    case QueryAggregateOp.Avg:
                    case QueryAggregateOp.Min:
                    case QueryAggregateOp.Max:
                        break;
                    default:
                        continue;
                }
                // For example, Sum over a string field finds no Enumerable.Sum overload with a
                // Func<T,string> selector and is reported. Avg over an int field matches Average
                // with a Func<T,int> selector.
                if (FindAggregate(AggregateMethodName(op), context.ElementType, valueType) is null)
                {
                    yield return new CommonLinqQueryPipelineIssue("group-aggregate-unsupported", $"Aggregate '{aggregate.As}': {op} is not supported for {valueType.Name}.");
                    valid = false;
                }
            }
        }

        // This cast assumes the concrete context class, because the interface does not let the
        // element type and dimensions be set.
        var stageContext = (CommonLinqQueryPipelineStageContext)context;
        if (valid)
        {
            // ComputeShape is also called in BuildAsync with the same inputs, so the names and
            // types published here match what the built projection produces.
            var (keys, aggregates) = ComputeShape(context, group);
            stageContext.ElementType = CommonLinqQueryPipelineRuntimeType.Create(
                context.Dataset.Id + "_group",
                keys.Select(k => (k.Name, k.Type)).Concat(aggregates.Select(a => (a.As, ResultType(a)))));
            // Dimensions lists the key names first, then the aggregate names, in declaration
            // order.
            stageContext.Dimensions
                = keys.Select(k => k.Name).Concat(aggregates.Select(a => a.As)).ToList();
        }
    }

    public async Task<Expression> BuildAsync(QueryTransformDefinition transform, ICommonLinqQueryPipelineStageContext context, CancellationToken cancellationToken = default)
    {
        var group = (GroupTransform)transform;
        var elementType = context.ElementType;
        var (keys, aggregates) = ComputeShape(context, group);

        // The parameter, named x, stands for one source row in the GroupBy key selector.
        var parameter = Expression.Parameter(elementType, "x");
        Expression keyBody;
        Type keyType;
        if (keys.Count == 0)
        {
            // A constant key puts every row in a single group, which gives whole-set aggregates.
            keyBody = Expression.Constant(1);
            keyType = typeof(int);
        }
        else if (keys.Count == 1)
        {
            // With one key, the grouping's Key is the member value itself and not a wrapper
            // object. The key loop below relies on this.
            keyBody = CommonLinqQueryPipelineMemberPath.BuildPath(parameter, keys[0].Path);
            keyType = keyBody.Type;
        }
        else
        {
            // With several keys, each path is built once and reused, and the key type's properties
            // are bound by position. The generated key type takes its property names from the
            // GroupKey names. A named GroupKeysType must have settable properties with exactly
            // those names.
            var keyMembers = keys.Select(k => CommonLinqQueryPipelineMemberPath.BuildPath(parameter, k.Path)).ToList();
            keyType = string.IsNullOrWhiteSpace(group.GroupKeysType)
                ? CommonLinqQueryPipelineKeyType.Create(keys.Select((k, i) => (k.Name, keyMembers[i].Type)).ToList())
                : Type.GetType(group.GroupKeysType)!;
            keyBody = Expression.MemberInit(
                Expression.New(keyType),
                keys.Select((k, i) => Expression.Bind(keyType.GetProperty(k.Name)!, keyMembers[i])));
        }

        // Queryable.GroupBy is called with the key selector quoted, so the grouping stays part of
        // the expression tree that the query provider translates.
        var grouped = Expression.Call(typeof(Queryable), nameof(Queryable.GroupBy), new[] { elementType, keyType }, context.Current, Expression.Quote(Expression.Lambda(keyBody, parameter)));
        var groupingType = typeof(IGrouping<,>).MakeGenericType(keyType, elementType);
        var groupParameter = Expression.Parameter(groupingType, "g");

        // When GroupProjectType is empty, this call uses the same identifier and member list as
        // Check. A named type must expose settable properties for every key name and aggregate
        // name.
        var projectType = string.IsNullOrWhiteSpace(group.GroupProjectType)
            ? CommonLinqQueryPipelineRuntimeType.Create(
                context.Dataset.Id + "_group",
                keys.Select(k => (k.Name, k.Type)).Concat(aggregates.Select(a => (a.As, ResultType(a)))))
            : Type.GetType(group.GroupProjectType)!;
        var bindings = new List<MemberBinding>();
        for (var i = 0; i < keys.Count; i++)
        {
            // nameof on IGrouping<object,object> only supplies the string Key; the property is
            // looked up on the real grouping type.
            var keyMember = Expression.Property(groupParameter, nameof(IGrouping<object, object>.Key));
            // For multi-key groups, each output key column reads its member from the composite key
            // by the same unique name used to build it.
            var keyValue = keys.Count == 1 ? keyMember : Expression.Property(keyMember, keys[i].Name);
            bindings.Add(Expression.Bind(projectType.GetProperty(keys[i].Name)!, keyValue));
        }

        foreach (var aggregate in aggregates)
            bindings.Add(Expression.Bind(projectType.GetProperty(aggregate.As)!, BuildAggregate(aggregate, elementType, groupParameter)));

        var projection = Expression.Lambda(Expression.MemberInit(Expression.New(projectType), bindings), groupParameter);
        Expression result = Expression.Call(typeof(Queryable), nameof(Queryable.Select), new[] { groupingType, projectType }, grouped, Expression.Quote(projection));
        // Having is applied after the projection, so its conditions refer to output columns (key
        // names and aggregate As names), not to source fields.
        if (group.Having is not null)
            result = CommonLinqQueryPipelineFilterBuilder.BuildWhere(result, projectType, group.Having, parameters: null);
        var groupedContext = (CommonLinqQueryPipelineStageContext)context;
        groupedContext.ElementType = projectType;
        groupedContext.Dimensions = keys.Select(k => k.Name).Concat(aggregates.Select(a => a.As)).ToList();
        return result;
    }

    /// <summary>
    /// Builds the per-group value expression over g, the IGrouping parameter. Count and
    /// CountDistinct are handled first; Sum, Avg, Min and Max go through Enumerable overloads; the
    /// remaining ops call SQL Server functions.
    /// </summary>
    private static Expression BuildAggregate(GroupAggregate aggregate, Type elementType, ParameterExpression groupParameter)
    {
        // Count with no Field or Expr counts every row in the group.
        if (aggregate.Op == QueryAggregateOp.Count && aggregate.ValueType is null)
            return Expression.Call(typeof(Enumerable), nameof(Enumerable.Count), new[] { elementType }, groupParameter);

        // e stands for one row inside the group and is the parameter of every per-row selector
        // built below.
        var itemParameter = Expression.Parameter(elementType, "e");
        var fieldBody = aggregate.Path is not null
            ? CommonLinqQueryPipelineMemberPath.BuildPath(itemParameter, aggregate.Path)
            : CommonLinqQueryPipelineMemberPath.ParseFormula(itemParameter, aggregate.Expr!);

        switch (aggregate.Op)
        {
            case QueryAggregateOp.Count:
                // A non-nullable value type can never be null, so every row is counted. Otherwise
                // only rows whose value is not null are counted, as Count(e => e.Field != null).
                if (fieldBody.Type.IsValueType && Nullable.GetUnderlyingType(fieldBody.Type) is null)
                    return Expression.Call(typeof(Enumerable), nameof(Enumerable.Count), new[] { elementType }, groupParameter);
                return Expression.Call(typeof(Enumerable), nameof(Enumerable.Count), new[] { elementType }, groupParameter, Expression.Lambda(Expression.NotEqual(fieldBody, Expression.Constant(null, fieldBody.Type)), itemParameter));

            // Builds g.Select(e => value).Distinct().Count(). Whether null counts as a distinct
            // value depends on how the provider translates this.
            case QueryAggregateOp.CountDistinct:
            {
                var select = Expression.Call(typeof(Enumerable), nameof(Enumerable.Select), new[] { elementType, fieldBody.Type }, groupParameter, Expression.Lambda(fieldBody, itemParameter));
                return Expression.Call(typeof(Enumerable), nameof(Enumerable.Count), new[] { fieldBody.Type }, Expression.Call(typeof(Enumerable), nameof(Enumerable.Distinct), new[] { fieldBody.Type }, select));
            }
        }

        // Sum/Average/Min/Max are LINQ aggregates (Field or Expr); StringAgg/
        // StDev/StDevP/Var/VarP/ChecksumAgg are SQL Server functions and
        // require the EntityFramework target. SelectConverted converts STDEV/
        // VAR input to double and CHECKSUM_AGG input to int.
        return aggregate.Op switch
        {
            QueryAggregateOp.Sum or QueryAggregateOp.Avg or QueryAggregateOp.Min or QueryAggregateOp.Max => Expression.Call(FindAggregate(AggregateMethodName(aggregate.Op), elementType, fieldBody.Type)!, groupParameter, Expression.Lambda(fieldBody, itemParameter)),
            QueryAggregateOp.StringAgg => Expression.Call(EfFunction(aggregate.Op), Expression.Call(typeof(Enumerable), nameof(Enumerable.Select), new[] { elementType, typeof(string) }, groupParameter, Expression.Lambda(fieldBody, itemParameter)), Expression.Constant(aggregate.Separator ?? ",")),
            QueryAggregateOp.StDev or QueryAggregateOp.StDevP or QueryAggregateOp.Var or QueryAggregateOp.VarP => Expression.Call(EfFunction(aggregate.Op), SelectConverted(groupParameter, itemParameter, fieldBody, typeof(double?))),
            QueryAggregateOp.ChecksumAgg => Expression.Call(EfFunction(aggregate.Op), SelectConverted(groupParameter, itemParameter, fieldBody, typeof(int?))),
            _ => throw new NotSupportedException($"Aggregate {aggregate.Op} is not supported.")
        };
    }

    /// <summary>
    /// Produces g.Select(e =&gt; (convertTo)body). The SQL functions get a nullable double or int
    /// sequence whatever the source numeric type is.
    /// </summary>
    private static MethodCallExpression SelectConverted(ParameterExpression groupParameter, ParameterExpression itemParameter, Expression body, Type convertTo)
        => Expression.Call(typeof(Enumerable), nameof(Enumerable.Select), new[] { itemParameter.Type, convertTo }, groupParameter, Expression.Lambda(Expression.Convert(body, convertTo), itemParameter));

    #region Shape and type resolution

    /// <summary>
    /// Keys are named before aggregates through one shared taken set. If an aggregate's As clashes
    /// with a key's name, MakeUnique adjusts the aggregate's name, and the key keeps its own.
    /// </summary>
    private static (List<GroupKey> Keys, List<GroupAggregate> Aggregates) ComputeShape(ICommonLinqQueryPipelineStageContext context, GroupTransform group)
    {
        var taken = new HashSet<string>();
        // Two keys ending in the same segment, such as Customer.Name and Product.Name, both start
        // from Name and depend on MakeUnique to tell them apart.
        var keys = group.Keys.Select(k =>
        {
            var path = CommonLinqQueryPipelineMemberPath.ResolveField(context, context.ElementType, k);
            var segments = path.Split('.');
            return new GroupKey(CommonLinqQueryPipelineMemberPath.MakeUnique(segments[segments.Length - 1], taken), path, CommonLinqQueryPipelineMemberPath.TryGetPathType(context.ElementType, path) ?? typeof(object));
        }).ToList();

        var aggregates = group.Aggregates.Select(a =>
        {
            // The parse result is not checked here. The shape is only correct for aggregates that
            // Check accepted.
            TryParseOp(a.Op, out var op);
            // An aggregate without As is named after its op, for example Sum, before the name is
            // made unique.
            var name = CommonLinqQueryPipelineMemberPath.MakeUnique(string.IsNullOrWhiteSpace(a.As) ? op.ToString() : a.As, taken);
            var hasField = !string.IsNullOrWhiteSpace(a.Field);
            var hasExpr = !string.IsNullOrWhiteSpace(a.Expr);
            // No source: ValueType stays null, which BuildAggregate reads as a plain row count.
            if (!hasField && !hasExpr)
                return new GroupAggregate(name, op, null, null, null, a.Separator);

            var resolvedField = hasField ? CommonLinqQueryPipelineMemberPath.ResolveField(context, context.ElementType, a.Field!) : null;
            // An unresolved field or a formula that cannot be parsed becomes object here, rather
            // than an error. Check reports those cases separately through ResolveValueType.
            var type = hasField
                ? (CommonLinqQueryPipelineMemberPath.TryGetPathType(context.ElementType, resolvedField!) ?? typeof(object))
                : SafeParseType(context.ElementType, a.Expr!);
            return new GroupAggregate(name, op, resolvedField, hasExpr ? a.Expr : null, type, a.Separator);
        }).ToList();

        return (keys, aggregates);
    }

    /// <summary>
    /// Resolves an aggregate's body type. Returns <c>null</c> only for
    /// <c>Count</c> without a source; otherwise resolves the body type and
    /// writes either type or a reason to <paramref name="error"/>.
    /// </summary>
    private static Type? ResolveValueType(ICommonLinqQueryPipelineStageContext context, QueryAggregateField aggregate, bool hasField, out string? error)
    {
        error = null;
        // A missing source is not an error at this point; Check has already required a source for
        // every op except Count.
        if (!hasField && string.IsNullOrWhiteSpace(aggregate.Expr))
            return null;

        if (hasField)
        {
            var resolved = CommonLinqQueryPipelineMemberPath.ResolveField(context, context.ElementType, aggregate.Field!);
            var result = CommonLinqQueryPipelineMemberPath.TryGetPathType(context.ElementType, resolved);
            if (result is null)
                error = $"field '{aggregate.Field}' was not found on {context.ElementType.Name}.";
            return result;
        }

        try
        {
            // The formula is parsed against a fresh x parameter only to learn its result type; the
            // expression is then thrown away.
            return CommonLinqQueryPipelineMemberPath.ParseFormula(Expression.Parameter(context.ElementType, "x"), aggregate.Expr!).Type;
        }
        catch (Exception ex)
        {
            // Any parse exception becomes a message, so a bad formula shows up as an issue instead
            // of ending the Check enumeration.
            error = "expression is invalid: " + ex.Message;
            return null;
        }
    }

    private static Type SafeParseType(Type elementType, string expr, Dictionary<string, object?>? parameters = null)
    {
        try
        {
            // Used by ComputeShape, which must always produce a type; any parse failure falls back
            // to object.
            return CommonLinqQueryPipelineMemberPath.ParseFormula(Expression.Parameter(elementType, "x"), expr).Type;
        }
        catch
        {
            return typeof(object);
        }
    }

    /// <summary>
    /// Gives the output column type for each op. The fixed types match what BuildAggregate's Count,
    /// StringAgg, statistics and checksum calls return. Sum, Avg, Min and Max take the return type
    /// of the matching Enumerable overload.
    /// </summary>
    private static Type ResultType(GroupAggregate aggregate) => aggregate.Op switch
    {
        QueryAggregateOp.Count or QueryAggregateOp.CountDistinct => typeof(int),
        QueryAggregateOp.StringAgg => typeof(string),
        QueryAggregateOp.StDev or QueryAggregateOp.StDevP or QueryAggregateOp.Var or QueryAggregateOp.VarP => typeof(double?),
        QueryAggregateOp.ChecksumAgg => typeof(int?),
        _ => FindAggregate(AggregateMethodName(aggregate.Op), typeof(object), aggregate.ValueType!)?.ReturnType ?? FindAggregateReturnType(aggregate)
    };

    /// <summary>
    /// Used when no overload matches the field type: Avg falls back to double, and other ops fall
    /// back to the field's own type, or object.
    /// </summary>
    private static Type FindAggregateReturnType(GroupAggregate aggregate)
        => aggregate.Op == QueryAggregateOp.Avg ? typeof(double) : aggregate.ValueType ?? typeof(object);

    /// <summary>
    /// Matching ignores case, so "sum" and "SUM" both parse. Enum.TryParse also accepts numeric
    /// strings, so only a value that names a defined op counts.
    /// </summary>
    private static bool TryParseOp(string? op, out QueryAggregateOp parsed)
        => Enum.TryParse(op, ignoreCase: true, out parsed) && Enum.IsDefined(parsed);

    /// <summary>
    /// SQL Server's NUMERIC type class: the set accepted by STDEV/STDEVP/VAR/
    /// VARP/CHECKSUM_AGG on the target DB this feature runs against.
    /// </summary>
    private static bool IsNumeric(Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        return type == typeof(byte) || type == typeof(sbyte) || type == typeof(short) || type == typeof(ushort)
            || type == typeof(int) || type == typeof(uint) || type == typeof(long) || type == typeof(ulong)
            || type == typeof(float) || type == typeof(double) || type == typeof(decimal);
    }

    #endregion

    #region Aggregate methods

    /// <summary>
    /// The EF provider maps each call to the same-named SQL Server aggregate.
    /// </summary>
    private static MethodInfo EfFunction(QueryAggregateOp op) => typeof(AppDbContextBase).GetMethod(op switch
    {
        QueryAggregateOp.StringAgg => nameof(AppDbContextBase.StringAgg),
        QueryAggregateOp.StDev => nameof(AppDbContextBase.StDev),
        QueryAggregateOp.StDevP => nameof(AppDbContextBase.StDevP),
        QueryAggregateOp.Var => nameof(AppDbContextBase.Var),
        QueryAggregateOp.VarP => nameof(AppDbContextBase.VarP),
        QueryAggregateOp.ChecksumAgg => nameof(AppDbContextBase.ChecksumAgg),
        _ => throw new NotSupportedException($"Aggregate {op} is not an EF function.")
    }, BindingFlags.Public | BindingFlags.Static)!;

    /// <summary>
    /// Only Sum, Avg, Min and Max map to Enumerable methods; any other op throws. Callers reach
    /// this only after filtering to those four.
    /// </summary>
    private static string AggregateMethodName(QueryAggregateOp op)
    {
        return op switch
        {
            QueryAggregateOp.Sum => nameof(Enumerable.Sum),
            QueryAggregateOp.Avg => nameof(Enumerable.Average),
            QueryAggregateOp.Min => nameof(Enumerable.Min),
            QueryAggregateOp.Max => nameof(Enumerable.Max),
            _ => throw new NotSupportedException($"Aggregate {op} has no LINQ method mapping.")
        };
    }

    /// <summary>
    /// Finds <c>Enumerable.Name&lt;TElement&gt;(IEnumerable&lt;TElement&gt;,
    /// Func&lt;TElement, TField&gt;)</c> matching the requested field type.
    /// Needed because <c>Max</c>/<c>Min</c>/<c>Average</c>/<c>Sum</c> each
    /// have multiple overloads and <c>MakeGenericMethod</c> fails on any mismatch.
    /// </summary>
    private static MethodInfo? FindAggregate(string name, Type elementType, Type fieldType)
    {
        // Returns the first bound overload, in GetMethods order, whose selector result type equals
        // fieldType exactly. There is no widening, so an int? field matches only a Func<T,int?>
        // selector.
        foreach (var method in typeof(Enumerable).GetMethods(BindingFlags.Public | BindingFlags.Static))
        {
            if (method.Name != name || !method.IsGenericMethodDefinition)
                continue;
            var generics = method.GetGenericArguments();
            // Single-generic overloads such as Sum<TSource>(Func<TSource,int>) fix the field type
            // in the signature. Two-generic ones such as Max<TSource,TResult> take any field type
            // as TResult.
            if (generics.Length is < 1 or > 2)
                continue;
            var parameters = method.GetParameters();
            // Keeps only the selector form (source, Func<TSource, TResult>), leaving out
            // parameterless overloads and comparer overloads.
            if (parameters.Length != 2 || !parameters[0].ParameterType.IsGenericType
                || parameters[0].ParameterType.GetGenericTypeDefinition() != typeof(IEnumerable<>)
                || !parameters[1].ParameterType.IsGenericType
                || parameters[1].ParameterType.GetGenericTypeDefinition() != typeof(Func<,>))
                continue;

            MethodInfo bound;
            try
            {
                // A binding that throws, for example because a generic constraint is not met, is
                // skipped and the search goes on.
                bound = generics.Length == 1
                    ? method.MakeGenericMethod(elementType)
                    : method.MakeGenericMethod(elementType, fieldType);
            }
            catch
            {
                continue;
            }

            // The Func's second generic argument is the selector's result type and must be exactly
            // the field type.
            if (bound.GetParameters()[1].ParameterType.GetGenericArguments()[1] == fieldType)
                return bound;
        }
        return null;
    }

    #endregion
}
