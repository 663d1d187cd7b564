using BuildingBlocks.Core;
using BuildingBlocks.Core.Linq;
using App.Grpc.Protobuf.Common.v1.DTO;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Serilog;
using System.Linq.Expressions;
using System.Reflection.Emit;
using System.Reflection;

namespace BuildingBlocks.EFCore.EFQuery;

internal static class BBEfCoreQueryableExtensions
{
    /// <summary>
    /// 动态类型构建
    /// </summary>
    /// <param name="properties"></param>
    /// <param name="tInhiritFrom"></param>
    /// <param name="assemblyDynamicName"></param>
    /// <param name="classDynamicName"></param>
    /// <param name="classDynamicModule"></param>
    /// <returns></returns>
    public static Type CustomCreateRunTimeTypeV2(this Dictionary<string, Type> properties, Type tInhiritFrom,
        string assemblyDynamicName = "DynamicAssembly", string classDynamicName = "DynamicClass",
        string classDynamicModule = "MainModule", bool forceMapObjectTarget = false)
    {
        var assemblyName = new AssemblyName(assemblyDynamicName);
        var ab = AssemblyBuilder.DefineDynamicAssembly(assemblyName, AssemblyBuilderAccess.Run);
        var mb = ab.DefineDynamicModule(classDynamicModule);

        // The parent type is always object. tInhiritFrom is only implemented when it is an
        // interface; otherwise only its property names and types are copied onto the new type.
        var tb = mb.DefineType(classDynamicName, TypeAttributes.Public,
            null, tInhiritFrom.IsInterface ? [tInhiritFrom] : null);
        List<string> propNames = [];

        //先添加基类或者接口的属性
        var inheritedProperties = tInhiritFrom.GetProperties();
        // Names are deduplicated across both loops, so a base or interface property always wins. A
        // configured entry with the same name is dropped, along with its type.
        foreach (var item in inheritedProperties)
        {
            if (propNames.Any(f => f == item.Name) == false)
            {
                propNames.Add(item.Name);
                AddInterfaceProperty(tb, item.Name, item.PropertyType, tInhiritFrom);
            }
        }

        //添加配置的属性
        foreach (var item in properties)
        {
            if (propNames.Any(f => f == item.Key) == false)
            {
                propNames.Add(item.Key);
                // forceMapObjectTarget types only the configured properties as object. Inherited
                // properties keep their declared type.
                AddProperty(tb, item.Key, forceMapObjectTarget ? typeof(object) : item.Value);
            }
        }

        // Each call defines a new dynamic assembly with Run access. Repeated calls with the same
        // names give distinct, unrelated types, and none of them is ever unloaded.
        return tb.CreateType();
    }

    private static void AddProperty(TypeBuilder typeBuilder, string propertyName, Type propertyType)
    {
        var fieldBuilder = typeBuilder.DefineField("_" + propertyName, propertyType, FieldAttributes.Private);
        var propertyBuilder =
            typeBuilder.DefineProperty(propertyName, PropertyAttributes.HasDefault, propertyType, null);

        var getMethodBuilder = typeBuilder.DefineMethod("get_" + propertyName,
            MethodAttributes.Public | MethodAttributes.Family | MethodAttributes.HideBySig |
            MethodAttributes.SpecialName, propertyType, Type.EmptyTypes);
        var getIL = getMethodBuilder.GetILGenerator();
        getIL.Emit(OpCodes.Ldarg_0);
        getIL.Emit(OpCodes.Ldfld, fieldBuilder);
        getIL.Emit(OpCodes.Ret);

        var setMethodBuilder = typeBuilder.DefineMethod("set_" + propertyName,
            MethodAttributes.Public | MethodAttributes.Family | MethodAttributes.HideBySig |
            MethodAttributes.SpecialName, null, new[] {propertyType});
        var setIL = setMethodBuilder.GetILGenerator();
        setIL.Emit(OpCodes.Ldarg_0);
        setIL.Emit(OpCodes.Ldarg_1);
        setIL.Emit(OpCodes.Stfld, fieldBuilder);
        setIL.Emit(OpCodes.Ret);

        propertyBuilder.SetGetMethod(getMethodBuilder);
        propertyBuilder.SetSetMethod(setMethodBuilder);
    }

    /// <summary>
    /// 添加接口属性
    /// </summary>
    /// <param name="typeBuilder"></param>
    /// <param name="propertyName"></param>
    /// <param name="propertyType"></param>
    /// <param name="interfaceType"></param>
    private static void AddInterfaceProperty(TypeBuilder typeBuilder, string propertyName, Type propertyType,
        Type interfaceType)
    {
        var fieldBuilder = typeBuilder.DefineField("_" + propertyName, propertyType, FieldAttributes.Private);
        var propertyBuilder =
            typeBuilder.DefineProperty(propertyName, PropertyAttributes.HasDefault, propertyType, null);

        // The accessors are named after the interface and marked Virtual so DefineMethodOverride
        // below can bind them to the interface slots. This is explicit-implementation style.
        var getMethodBuilder = typeBuilder.DefineMethod($"{interfaceType.FullName}.get_" + propertyName,
            MethodAttributes.Public | MethodAttributes.Family | MethodAttributes.Virtual |
            MethodAttributes.HideBySig | MethodAttributes.SpecialName, propertyType, Type.EmptyTypes);
        var getIL = getMethodBuilder.GetILGenerator();
        getIL.Emit(OpCodes.Ldarg_0);
        getIL.Emit(OpCodes.Ldfld, fieldBuilder);
        getIL.Emit(OpCodes.Ret);

        var setMethodBuilder = typeBuilder.DefineMethod($"{interfaceType.FullName}.set_" + propertyName,
            MethodAttributes.Public | MethodAttributes.Family | MethodAttributes.Virtual |
            MethodAttributes.HideBySig | MethodAttributes.SpecialName, null, new[] {propertyType});
        var setIL = setMethodBuilder.GetILGenerator();
        setIL.Emit(OpCodes.Ldarg_0);
        setIL.Emit(OpCodes.Ldarg_1);
        setIL.Emit(OpCodes.Stfld, fieldBuilder);
        setIL.Emit(OpCodes.Ret);

        propertyBuilder.SetGetMethod(getMethodBuilder);
        propertyBuilder.SetSetMethod(setMethodBuilder);

        // 覆盖接口方法和属性的 getter/setter
        var getMethodInfo = interfaceType.GetProperty(propertyName)?.GetMethod;
        // An interface property without a getter or setter gets no override for that accessor. The
        // emitted accessor then stays an ordinary method.
        if (getMethodInfo != null)
            typeBuilder.DefineMethodOverride(getMethodBuilder, getMethodInfo);

        var setMethodInfo = interfaceType.GetProperty(propertyName)?.SetMethod;
        if (setMethodInfo != null)
            typeBuilder.DefineMethodOverride(setMethodBuilder, setMethodInfo);
    }

    /// <summary>
    /// 应用过滤规则集
    /// </summary>
    /// <typeparam name="TEntity"></typeparam>
    /// <param name="source"></param>
    /// <param name="filters"></param>
    /// <returns></returns>
    public static IQueryable<TEntity> ApplyFilters<TEntity>(this IQueryable<TEntity> source,
        FilterRuleSet? filters) where TEntity : class
    {
        // A null or rule-less set yields a null predicate, and the source is returned without a
        // Where.
        var predicate = ApplyGroupFilter<TEntity>(filters!);
        Console.WriteLine(predicate);
        if (predicate != null)
            source = source.Where(predicate);
        return source;
    }

    /// <summary>
    /// Orders by each field in turn (OrderBy, then ThenBy); a field that is not a member of the
    /// entity is logged and skipped.
    /// </summary>
    public static IQueryable<TEntity> ApplyOrders<TEntity>(this IQueryable<TEntity> source,
        IDictionary<string, CommonPropOrderValue>? orders, Microsoft.Extensions.Logging.ILogger logger)
    {
        var ordered = false;
        foreach (var (field, order) in orders ?? new Dictionary<string, CommonPropOrderValue>())
        {
            // Each field gets its own parameter and lambda. A dotted path such as "Customer.Name"
            // becomes x.Customer.Name, one member access per segment.
            var parameter = Expression.Parameter(typeof(TEntity), "x");
            Expression body;
            try
            {
                body = field.Split('.').Aggregate((Expression)parameter, Expression.PropertyOrField);
            }
            catch (ArgumentException)
            {
                logger.LogWarning("ApplyOrders: {Field} is not a member of {Entity}", field, typeof(TEntity).Name);
                continue;
            }

            // ordered is set only after a field resolves, so skipped fields never consume the
            // OrderBy. For example, {"Missing": Asc, "Name": Desc} gives OrderByDescending(x =>
            // x.Name). Any value other than Desc sorts ascending.
            var method = (ordered ? "ThenBy" : "OrderBy") + (order == CommonPropOrderValue.Desc ? "Descending" : "");
            // The key type argument must be the member's own type (body.Type). Going through
            // source.Provider keeps the call in the query tree for the provider to translate.
            source = source.Provider.CreateQuery<TEntity>(Expression.Call(typeof(Queryable), method,
                [typeof(TEntity), body.Type], source.Expression, Expression.Quote(Expression.Lambda(body, parameter))));
            ordered = true;
        }

        return source;
    }

    /// <summary>
    /// 构建Lamba表达式
    /// </summary>
    /// <param name="filters"></param>
    /// <typeparam name="TEntity"></typeparam>
    /// <returns></returns>
    public static Expression<Func<TEntity, bool>>? ApplyGroupFilter<TEntity>(this FilterRuleSet filters)
        where TEntity : class
    {
        if (filters == null || filters!.Rules.Count == 0)
            return null;

        List<Expression<Func<TEntity, bool>>> expressions = [];

        // An unrecognised condition string falls back to And. A number that names no member falls
        // through to the default branch, which also uses And.
        var logicType = filters!.Condition.GetLogicExpressionType();
        foreach (var item in filters!.Rules)
        {
            try
            {
                // Nested rule sets recurse. One that yields nothing adds no term, rather than a
                // true or false constant.
                if (item.ValueCase == FilterRulesValue.ValueOneofCase.RuleSet)
                {
                    var filterExpressionGroup = ApplyGroupFilter<TEntity>(item.RuleSet);
                    if (filterExpressionGroup != null)
                        expressions.Add(filterExpressionGroup);
                    continue;
                }

                // The field and value expression texts must refer to the entity as "x", the only
                // name registered for the parser.
                var parameter = Expression.Parameter(typeof(TEntity), "x");
                Dictionary<string, ParameterExpression>? parameters =
                    new() { { "x", parameter } };
                Expression? filterExpression = null;
                Expression? valueExpression = null;
                //解释字段表达式
                if (!string.IsNullOrEmpty(item.Rule.FieldExpression))
                {
                    filterExpression = ExpressionParserExtension.GetFormulaExpressionFromString(parameters,
                        item.Rule.FieldExpression);
                }

                //解释值表达式
                if (!string.IsNullOrEmpty(item.Rule.ValueExpression))
                {
                    valueExpression = ExpressionParserExtension.GetFormulaExpressionFromString(parameters,
                        item.Rule.ValueExpression);
                }

                //创建表达式
                if (filterExpression == null)
                {
                    var rulePredicate = BBPredicateBuilder.Build<TEntity>(
                        item.Rule.Field,
                        item!.Rule.Operator,
                        item!.Rule.Value, valueExpression,
                        parameters);
                    if (rulePredicate != null)
                        expressions.Add(rulePredicate);
                }
                else
                {
                    var rulePredicate = BBPredicateBuilder.Build<TEntity>(filterExpression,
                            item!.Rule.Operator,
                            item!.Rule.Value, valueExpression,
                            parameters);
                    if (rulePredicate != null)
                        expressions.Add(rulePredicate);
                }
            }
            // A rule on an unknown field or with an unconvertible value is left out (filter by ids rests on
            // it); a field or value expression that fails to parse or build fails the whole filter.
            catch (Exception ex) when (item.ValueCase != FilterRulesValue.ValueOneofCase.RuleSet
                                       && string.IsNullOrEmpty(item.Rule?.FieldExpression)
                                       && string.IsNullOrEmpty(item.Rule?.ValueExpression))
            {
                Log.Logger.Warning("ApplyGroupFilter ex {msg} {trace}", ex.Message, ex.StackTrace);
            }
        }

        if (expressions.Any() == false)
            return null;

        // Terms are folded left to right with one operator for the whole set: ((r1 op r2) op r3).
        // A single surviving rule is returned as is.
        var combinedExpression = expressions.First();
        for (var i = 1; i < expressions.Count; i++)
        {
            var item = expressions[i];

            switch (logicType)
            {
                case LogicExpressionType.And:
                case LogicExpressionType.NAnd:
                    combinedExpression = combinedExpression.AndAlso(item, logicType);
                    break;
                case LogicExpressionType.Or:
                case LogicExpressionType.Nor:
                    combinedExpression = combinedExpression.OrElse(item, logicType);
                    break;
                case LogicExpressionType.XNor:
                case LogicExpressionType.Xor:
                    combinedExpression = combinedExpression.Xor(item, logicType);
                    break;
                default:
                    combinedExpression = combinedExpression.And(item, LogicExpressionType.And);
                    break;
            }
        }

        return combinedExpression;
    }

    private static LogicExpressionType GetLogicExpressionType(this string condition)
    {
        // Matching ignores case, so "or" and "OR" both give Or.
        if (!Enum.TryParse<LogicExpressionType>(condition, true, out var conditionEnum))
            return LogicExpressionType.And;

        return conditionEnum;
    }
}
