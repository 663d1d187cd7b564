/*
 * Checks and builds a join of the current dataset with one built earlier, and replaces the row
 * type for the transforms after it. Check reports a missing joined dataset, missing keys or key
 * types that differ. When the joined dataset exists, it also pushes the merged shape into the
 * stage context. BuildAsync emits Queryable.Join for inner joins and GroupJoin, DefaultIfEmpty and
 * SelectMany for every other kind. Both project into a runtime type built from ComputeShape with
 * the same name and field list. Both cast the context to the concrete
 * CommonLinqQueryPipelineStageContext.
 */
using System.Linq.Expressions;
using System.Reflection;

namespace BuildingBlocks.CommonLinq.V1.CommonLinqQueryPipeline;

/// <summary>
/// Handles the built-in `join` transform. A join changes the row shape: the
/// following transforms operate on a merged projection.
/// `As` rows get a nested right property; otherwise the
/// shape contains the left fields plus right fields (clashes get a
/// datasetId_ prefix).
/// </summary>
internal sealed class JoinTransformHandler : IBuiltInTransformHandler
{
    public IEnumerable<CommonLinqQueryPipelineIssue> Check(
        QueryTransformDefinition transform,
        ICommonLinqQueryPipelineStageContext context)
    {
        var join = (JoinTransform)transform;
        // TryGetJoined turns the InvalidOperationException from GetDatasetState into null, so a
        // dataset that isn't available yet is reported as an issue and not thrown.
        var joined = TryGetJoined(context,join.DatasetId);
        if (joined is null)
        {
            yield return new CommonLinqQueryPipelineIssue(
                "join-dataset-not-built",
                $"Joined dataset '{join.DatasetId}' is not available before dataset '{context.Dataset.Id}'.");
            // Without the right element type, the keys and shape can't be checked, so the
            // context's shape is left as it was.
            yield break;
        }

        // A missing key is reported without stopping, so one pass can report both keys and the
        // shape still advances.
        var leftKeyPath = CommonLinqQueryPipelineMemberPath.ResolveField(context,context.ElementType,join.LeftKey);
        var leftKeyType = CommonLinqQueryPipelineMemberPath.TryGetPathType(context.ElementType,leftKeyPath);
        if (leftKeyType is null)
        {
            yield return new CommonLinqQueryPipelineIssue(
                "join-left-key-not-found",
                $"Join left key '{join.LeftKey}' was not found on {context.ElementType.Name}.");
        }

        var rightKeyPath = CommonLinqQueryPipelineMemberPath.ResolveField(context,joined.ElementType,join.RightKey);
        var rightKeyType = CommonLinqQueryPipelineMemberPath.TryGetPathType(joined.ElementType,rightKeyPath);
        if (rightKeyType is null)
        {
            yield return new CommonLinqQueryPipelineIssue(
                "join-right-key-not-found",
                $"Join right key '{join.RightKey}' was not found on {joined.ElementType.Name}.");
        }

        // Types are compared by identity, so int against int? counts as a mismatch; BuildAsync
        // uses the left key's type as TKey for both key lambdas.
        if (leftKeyType is not null && rightKeyType is not null && leftKeyType != rightKeyType)
        {
            yield return new CommonLinqQueryPipelineIssue(
                "join-key-type-mismatch",
                $"Join key types differ: {leftKeyType.Name} vs {rightKeyType.Name}.");
        }

        // Check is an iterator, so this update to the context only happens if the caller
        // enumerates the issues to the end.
        var stageContext = (CommonLinqQueryPipelineStageContext)context;
        var fields = ComputeShape(join,context.ElementType,joined.ElementType);
        stageContext.ElementType = CommonLinqQueryPipelineRuntimeType.Create(
            context.Dataset.Id + "_join",
            fields.Select(f => (f.Name, f.Type)));
        stageContext.Dimensions = fields.Select(f => f.Name).ToList();
    }

    public async Task<Expression> BuildAsync(
        QueryTransformDefinition transform,
        ICommonLinqQueryPipelineStageContext context,
        CancellationToken cancellationToken = default)
    {
        var join = (JoinTransform)transform;
        var leftType = context.ElementType;
        var stageContext = (CommonLinqQueryPipelineStageContext)context;
        // Unlike Check, a missing dataset throws here instead of becoming null.
        var rightState = stageContext.GetDatasetState(join.DatasetId);
        var right = context.GetDatasetExpression(join.DatasetId);

        var leftParam = Expression.Parameter(leftType,"l");
        var rightParam = Expression.Parameter(rightState.ElementType,"r");
        var leftKey = Expression.Lambda(CommonLinqQueryPipelineMemberPath.BuildPath(
            leftParam,CommonLinqQueryPipelineMemberPath.ResolveField(context,leftType,join.LeftKey)),leftParam);
        var rightKey = Expression.Lambda(CommonLinqQueryPipelineMemberPath.BuildPath(
            rightParam,CommonLinqQueryPipelineMemberPath.ResolveField(context,rightState.ElementType,join.RightKey)),rightParam);

        // The inputs match those in Check, so this gives the same field list and the same "_join"
        // type name.
        var fields = ComputeShape(join,leftType,rightState.ElementType);
        var rowType = CommonLinqQueryPipelineRuntimeType.Create(
            context.Dataset.Id + "_join",
            fields.Select(f => (f.Name, f.Type)));

        Expression built;
        // Only Inner maps to Queryable.Join; every other kind takes the grouped path below.
        if (join.Kind == QueryJoinKind.Inner)
        {
            var result = Expression.Lambda(Expression.MemberInit(Expression.New(rowType),
                BuildBindings(fields,rowType,leftParam,rightParam,false)),leftParam,rightParam);
            built = Expression.Call(typeof(Queryable),"Join",[leftType,rightState.ElementType,leftKey.Body.Type,rowType],
                context.Current,right,Expression.Quote(leftKey),Expression.Quote(rightKey),
                Expression.Quote(result));
        }
        else
        {
            // Left join: GroupJoin, then DefaultIfEmpty over the group inside SelectMany.
            var rightsType = typeof(IEnumerable<>).MakeGenericType(rightState.ElementType);
            // The intermediate pair carries each left row with its group of matching right rows,
            // so SelectMany can flatten them.
            var groupType = CommonLinqQueryPipelineRuntimeType.Create(
                context.Dataset.Id + "_pair",
                [("Left",leftType),("Rights",rightsType)]);
            var rightsParam = Expression.Parameter(rightsType,"rs");
            var group = Expression.Lambda(Expression.MemberInit(Expression.New(groupType),
                Expression.Bind(groupType.GetProperty("Left")!,leftParam),
                Expression.Bind(groupType.GetProperty("Rights")!,rightsParam)),leftParam,rightsParam);
            var grouped = Expression.Call(typeof(Queryable),"GroupJoin",[leftType,rightState.ElementType,leftKey.Body.Type,groupType],
                context.Current,right,Expression.Quote(leftKey),Expression.Quote(rightKey),Expression.Quote(group));

            var pairParam = Expression.Parameter(groupType,"p");
            // DefaultIfEmpty yields one default element for a left row with no matches, so that
            // row survives with a null (or default struct) right side.
            var defaulted = Expression.Lambda(Expression.Call(
                typeof(Enumerable),"DefaultIfEmpty",[rightState.ElementType],
                Expression.Property(pairParam,groupType.GetProperty("Rights")!)),pairParam);
            var rightParamFlat = Expression.Parameter(rightState.ElementType,"r");
            // The null guard is on because the right parameter here can be the default element
            // from DefaultIfEmpty.
            var projection = Expression.Lambda(Expression.MemberInit(Expression.New(rowType),
                BuildBindings(fields,rowType,Expression.Property(pairParam,groupType.GetProperty("Left")!),
                    rightParamFlat,true)),pairParam,rightParamFlat);

            built = Expression.Call(typeof(Queryable),"SelectMany",[groupType,rightState.ElementType,rowType],
                grouped,Expression.Quote(defaulted),Expression.Quote(projection));
        }

        // The context moves to the joined row only after the expression is built, so the later
        // transforms bind against the new type.
        stageContext.ElementType = rowType;
        stageContext.Dimensions = fields.Select(f => f.Name).ToList();
        return built;
    }

    /// <summary>
    /// Binds each row property to a left member, to the whole right element (RightNested), or to a
    /// right member through NullGuard.
    /// </summary>
    private static List<MemberBinding> BuildBindings(
        IReadOnlyList<JoinField> fields,Type rowType,
        Expression left,Expression right,bool nullGuardRight)
    {
        var bindings = new List<MemberBinding>();
        foreach (var field in fields)
        {
            Expression value;
            switch (field.Source)
            {
                case JoinFieldSource.Left:
                    value = Expression.Property(left,field.Property!);
                    break;
                case JoinFieldSource.RightNested:
                    // The nested field holds the right element itself; in the grouped path it can
                    // be null for unmatched rows.
                    value = right;
                    break;
                default:
                    value = NullGuard(right,field.Property!,field.Type,nullGuardRight);
                    break;
            }

            bindings.Add(Expression.Bind(rowType.GetProperty(field.Name)!,value));
        }

        return bindings;
    }

    /// <summary>
    /// A value-typed right side can't be null, so it gets plain member access. For a reference
    /// type, a nullable target gets default on null and otherwise the member converted, e.g. int
    /// Qty into an int? field: null when unmatched, 5 when Qty is 5. Other targets get a null
    /// constant.
    /// </summary>
    private static Expression NullGuard(Expression right,PropertyInfo property,Type targetType,bool enabled)
    {
        var access = Expression.Property(right,property);
        if (!enabled || right.Type.IsValueType)
        {
            return access;
        }

        var isNull = Expression.Equal(right,Expression.Constant(null,right.Type));
        if (Nullable.GetUnderlyingType(targetType) is not null)
        {
            return Expression.Condition(isNull,Expression.Default(targetType),
                Expression.Convert(access,targetType));
        }

        return Expression.Condition(isNull,Expression.Constant(null,targetType),access);
    }

    /// <summary>
    /// Right is a flattened right member; RightNested is the whole right element under the As name.
    /// </summary>
    private enum JoinFieldSource { Left, Right, RightNested }

    /// <summary>
    /// Property is null only for RightNested; Type can differ from Property.PropertyType when a
    /// left join widens it to Nullable&lt;T&gt;.
    /// </summary>
    private sealed record JoinField(string Name,JoinFieldSource Source,PropertyInfo? Property,Type Type);

    /// <summary>
    /// Left public properties come first with their names unchanged and are recorded in taken.
    /// Right names are then checked against taken, e.g. left {Id, Name} joined to dataset "orders"
    /// {Id, Total} asks MakeUnique for "orders_Id" and "Total".
    /// </summary>
    private static IReadOnlyList<JoinField> ComputeShape(JoinTransform join,Type leftType,Type rightType)
    {
        var fields = new List<JoinField>();
        var taken = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in leftType.GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            fields.Add(new JoinField(property.Name,JoinFieldSource.Left,property,property.PropertyType));
            taken.Add(property.Name);
        }

        // With As set, the right row stays one nested property and no right members are flattened.
        if (!string.IsNullOrWhiteSpace(join.As))
        {
            fields.Add(new JoinField(CommonLinqQueryPipelineMemberPath.MakeUnique(join.As,taken),
                JoinFieldSource.RightNested,null,rightType));
            return fields;
        }

        foreach (var property in rightType.GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            var name = taken.Contains(property.Name)
                ? CommonLinqQueryPipelineMemberPath.MakeUnique(join.DatasetId + "_" + property.Name,taken)
                : CommonLinqQueryPipelineMemberPath.MakeUnique(property.Name,taken);
            var type = property.PropertyType;
            // Left joins widen non-nullable value types so that unmatched rows can carry null;
            // reference and already-nullable types stay as they are.
            if (join.Kind == QueryJoinKind.Left && type.IsValueType && Nullable.GetUnderlyingType(type) is null)
            {
                type = typeof(Nullable<>).MakeGenericType(type);
            }

            fields.Add(new JoinField(name,JoinFieldSource.Right,property,type));
        }

        return fields;
    }

    private static DatasetBuildState? TryGetJoined(ICommonLinqQueryPipelineStageContext context,string datasetId)
    {
        try
        {
            return ((CommonLinqQueryPipelineStageContext)context).GetDatasetState(datasetId);
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }
}
