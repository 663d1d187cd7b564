/*
 * Holds the state that pipeline stages read while one dataset is built, plus helpers for building
 * row types and the final projection. The stage context gives access to the definition, the
 * current expression, the element type and the dimensions. It also turns the definition's
 * constants and parameters into expression nodes and looks up datasets built earlier in the map it
 * was given. CommonLinqQueryPipelineRuntimeType creates a row type at runtime from name/type
 * pairs. CommonLinqQueryPipelineOutputProjection checks and builds the final Select, into either a
 * strongly typed output type or a Dictionary<string, object> per row.
 */
using System.Collections;
using System.Reflection;
using System.Linq.Expressions;
using BuildingBlocks.Web;
using BuildingBlocks.EFCore.EFQuery;
using BuildingBlocks.CommonLinq.V1;
using App.Grpc.Protobuf.Common.v1.DTO;

namespace BuildingBlocks.CommonLinq.V1.CommonLinqQueryPipeline;

/// <summary>
/// Expression can be null for a recorded dataset; GetDatasetExpression then throws, while
/// GetDatasetState still returns the element type and dimensions.
/// </summary>
internal sealed record DatasetBuildState(
    Expression? Expression,
    Type ElementType,
    IReadOnlyList<string> Dimensions,
    CommonLinqQueryPipelineSource? OriginSource);

internal sealed class CommonLinqQueryPipelineStageContext(
    CommonLinqQueryPipelineDefinition definition,
    ICommonLinqQueryPipelineBuildContext buildContext,
    QueryDatasetDefinition dataset,
    Expression current,
    Type elementType,
    IReadOnlyList<string> dimensions,
    IReadOnlyDictionary<string, DatasetBuildState> builtDatasets,
    CommonLinqQueryPipelineSource? originSource) : ICommonLinqQueryPipelineStageContext
{
    private readonly IReadOnlyDictionary<string, DatasetBuildState> _builtDatasets = builtDatasets;

    public CommonLinqQueryPipelineDefinition Definition { get; } = definition;

    public ICommonLinqQueryPipelineBuildContext BuildContext { get; } = buildContext;

    public QueryDatasetDefinition Dataset { get; } = dataset;

    /// <summary>
    /// These setters are internal; stage handlers pair Current with ElementType when they build
    /// lambdas, so both must be changed together whenever a stage changes the row type.
    /// </summary>
    public Expression Current { get; internal set; } = current;

    public Type ElementType { get; internal set; } = elementType;

    public IReadOnlyList<string> Dimensions { get; internal set; } = dimensions;
    internal CommonLinqQueryPipelineSource? OriginSource { get; } = originSource;

    /// <summary>
    /// Each constant becomes Expression.Constant typed by the value's runtime type, and a null
    /// value becomes a constant of type object. When Constants is null, the result is an empty
    /// dictionary.
    /// </summary>
    public Dictionary<string, Expression> GetConstantsDic()
    {
        var result = new Dictionary<string, Expression>();
        foreach (var entry in Definition.Constants ?? new Dictionary<string, object>())
            result.TryAdd(entry.Key, Expression.Constant(entry.Value));

        return result;
    }

    /// <summary>
    /// A generic ElementType that is assignable to IQueryable&lt;&gt; or IEnumerable&lt;&gt; is
    /// replaced by its first generic argument; for example, List&lt;Order&gt; gives a parameter of
    /// type Order named "x".
    /// </summary>
    public Dictionary<string, ParameterExpression> GetParamsDic(string currentParamName = "x")
    {
        var elementType = ElementType;
        if (ElementType.IsGenericType &&
            (ElementType.IsAssignableToGenericType(typeof(IQueryable<>)) ||
             ElementType.IsAssignableToGenericType(typeof(IEnumerable<>))))
        {
            elementType = ElementType.GetGenericArguments()[0];
        }

        var result = new Dictionary<string, ParameterExpression>
        {
            {currentParamName, Expression.Parameter(elementType, currentParamName)}
        };

        // TryAdd gives the current parameter priority, so a definition parameter with the same
        // name as currentParamName is dropped.
        foreach (var entry in Definition.Parameters ?? new Dictionary<string, ParameterExpression>())
            result.TryAdd(entry.Key, entry.Value);

        return result;
    }

    /// <summary>
    /// Only datasets in the map passed at construction can be found; any other id throws
    /// InvalidOperationException.
    /// </summary>
    internal DatasetBuildState GetDatasetState(string datasetId)
    {
        if (!_builtDatasets.TryGetValue(datasetId, out var state))
            throw new InvalidOperationException(
                $"Dataset '{datasetId}' is not built yet; only previously built datasets can be referenced.");

        return state;
    }

    /// <summary>
    /// This also throws when the dataset exists but its state holds no expression.
    /// </summary>
    public Expression GetDatasetExpression(string datasetId)
        => GetDatasetState(datasetId).Expression
           ?? throw new InvalidOperationException(
               $"Dataset '{datasetId}' has no built expression (capability-check mode).");
}

internal static class CommonLinqQueryPipelineRuntimeType
{
    /// <summary>
    /// If a name appears twice, the later type overwrites the earlier one.
    /// </summary>
    public static Type Create(string nameHint, IEnumerable<(string Name, Type Type)> properties)
    {
        var dynamicProps = new Dictionary<string, Type>();
        foreach (var (name, type) in properties)
            dynamicProps[name] = type;

        // Only letters, digits and underscores are kept from the hint; for example, "order-line"
        // becomes "orderline", and a hint with none of these falls back to "Row". The Guid makes
        // the generated name different on every call.
        var safe = new string(nameHint.Where(c => char.IsLetterOrDigit(c) || c == '_').ToArray());
        if (safe.Length == 0) safe = "Row";

        return dynamicProps.CustomCreateRunTimeTypeV2(
            typeof(IBBCustomRunTimeType),
            $"BBCommonLinqQueryPipeline_{safe}_{Guid.NewGuid():N}",
            safe + "Row",
            "MainModule",
            false);
    }
}

internal static class CommonLinqQueryPipelineOutputProjection
{
    /// <summary>
    /// Yields nothing unless the mode is StronglyTyped and an output type is given that differs
    /// from the element type. A missing public parameterless constructor ends the check after one
    /// issue. Otherwise each public instance property of the element type is checked in turn, and
    /// each problem found gives its own issue.
    /// </summary>
    public static IEnumerable<CommonLinqQueryPipelineIssue> Check(
        CommonLinqQueryPipelineBuildOptions options,
        Type elementType)
    {
        if (options.OutputMode != CommonLinqQueryPipelineOutputMode.StronglyTyped ||
            options.OutputType == null ||
            options.OutputType == elementType)
        {
            yield break;
        }

        if (options.OutputType.GetConstructor(Type.EmptyTypes) == null)
        {
            yield return new CommonLinqQueryPipelineIssue(
                "output-type-not-constructible",
                $"Output type {options.OutputType.Name} needs a public parameterless constructor.");
            yield break;
        }

        foreach (var property in elementType.GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            var target = options.OutputType.GetProperty(property.Name, BindingFlags.Instance | BindingFlags.Public);
            if (target == null)
            {
                yield return new CommonLinqQueryPipelineIssue(
                    "output-member-not-found",
                    $"Output type {options.OutputType.Name} has no member '{property.Name}'.");
                continue;
            }

            if (!target.CanWrite)
            {
                yield return new CommonLinqQueryPipelineIssue(
                    "output-member-readonly",
                    $"Member '{property.Name}' on {options.OutputType.Name} is read-only.");
                continue;
            }

            if (!CanAssign(property.PropertyType, target.PropertyType))
            {
                yield return new CommonLinqQueryPipelineIssue(
                    "output-member-type-mismatch",
                    $"Cannot assign {property.PropertyType.Name} to member '{property.Name}' of type {target.PropertyType.Name}.");
            }
        }
    }

    /// <summary>
    /// Builds Select(x =&gt; new Out { P = x.P, ... }), converting types where they differ. Unlike
    /// Check, this method skips missing or read-only targets without an error. A type pair with no
    /// conversion makes Expression.Convert throw here.
    /// </summary>
    public static Expression BindToType(Expression current, Type elementType, Type outputType)
    {
        var parameter = Expression.Parameter(elementType, "x");
        var bindings = elementType.GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .Select(source => new
            {
                Source = source,
                Target = outputType.GetProperty(source.Name, BindingFlags.Instance | BindingFlags.Public)
            })
            .Where(x => x.Target is {CanWrite: true})
            .Select(x => Expression.Bind(
                x.Target!,
                ConvertIfNeeded(Expression.Property(parameter, x.Source), x.Target!.PropertyType)))
            .ToList();

        var body = Expression.MemberInit(Expression.New(outputType), bindings);
        var lambda = Expression.Lambda(body, parameter);
        return Expression.Call(typeof(Queryable), nameof(Queryable.Select),
            new[] {elementType, outputType}, current, Expression.Quote(lambda));
    }

    /// <summary>
    /// Each public property becomes an Add(name, (object)value) initializer, so value types are
    /// boxed; for example, a row with Id = 1 becomes {"Id": 1}.
    /// </summary>
    public static Expression BindToDictionary(Expression current, Type elementType)
    {
        var parameter = Expression.Parameter(elementType, "x");
        var dictionaryType = typeof(Dictionary<string, object>);
        var addMethod = dictionaryType.GetMethod(nameof(Dictionary<string, object>.Add))!;

        var inits = elementType.GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .Select(p => Expression.ElementInit(addMethod, Expression.Constant(p.Name),
                Expression.Convert(Expression.Property(parameter, p), typeof(object))))
            .ToList();

        var body = Expression.ListInit(Expression.New(dictionaryType), inits);
        var lambda = Expression.Lambda(body, parameter);
        return Expression.Call(typeof(Queryable), nameof(Queryable.Select),
            new[] {elementType, dictionaryType}, current, Expression.Quote(lambda));
    }

    private static Expression ConvertIfNeeded(Expression value, Type targetType)
        => value.Type == targetType ? value : Expression.Convert(value, targetType);

    /// <summary>
    /// Besides reference assignability, this accepts any conversion that Expression.Convert
    /// supports, including narrowing ones such as long to int and user-defined operators. It finds
    /// this out by building and compiling a lambda, and treats any exception as "not assignable".
    /// </summary>
    private static bool CanAssign(Type from, Type to)
    {
        if (to.IsAssignableFrom(from))
            return true;

        try
        {
            var parameter = Expression.Parameter(from);
            Expression.Lambda(Expression.Convert(parameter, to), parameter).Compile();
            return true;
        }
        catch
        {
            return false;
        }
    }
}
