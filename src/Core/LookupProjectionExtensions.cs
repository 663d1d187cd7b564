/*
 * Builds an expression-tree lambda that maps an entity to a CommonLookupResDto. Text and Id come
 * from optional selectors, whose parameters are rebound to one shared parameter, or from defaults
 * found by reflection. Avatar and Code come from attribute-marked or same-named properties. Each
 * property marked AdditionalLookupKv adds a Kv entry when its value is not blank. The helpers at
 * the end turn any member type into a string that may be null.
 */
using System.Linq.Expressions;
using System.Reflection;
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.Core.Attributes;

namespace BuildingBlocks.Core;

public static class LookupProjectionExtensions
{
    /// <summary>
    /// The lambda body is a block that creates the DTO with Text, Id, Avatar and Code, adds the Kv
    /// entries, and then yields the DTO. Without an idSelector, the entity must have a public
    /// instance Id, or InvalidOperationException is thrown.
    /// </summary>
    public static Expression<Func<TEntity, CommonLookupResDto>>
        BuildLookupProjection<TEntity>(
            Expression<Func<TEntity, string>>? textSelector = null,
            Expression<Func<TEntity, object>>? idSelector = null)
    {
        Type entityType = typeof(TEntity);
        Type lookupType = typeof(CommonLookupResDto);

        ParameterExpression param = Expression.Parameter(entityType, "x");

        // ParameterReplacer points the selector's own parameter at param, so every part of the
        // body uses the lambda's single parameter. idExpr is built before textExpr because the
        // default Text falls back to the id.
        Expression idExpr = idSelector != null
            ? new ParameterReplacer(idSelector.Parameters[0], param)
                .Visit(idSelector.Body)!
            : Expression.Property(param, RequireId(entityType));

        Expression textExpr = textSelector != null
            ? new ParameterReplacer(textSelector.Parameters[0], param)
                .Visit(textSelector.Body)!
            : BuildDefaultText(param, entityType, idExpr);

        // The first public property with LookupAvatarPropAttribute wins, then a property named
        // Avatar. When neither exists, the Avatar binding is left out and the DTO keeps its
        // constructor default.
        PropertyInfo? avatarSource = entityType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                                       .FirstOrDefault(p => p.GetCustomAttribute<LookupAvatarPropAttribute>() != null)
                                   ?? entityType.GetProperty("Avatar");

        PropertyInfo? codeSource = entityType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                                     .FirstOrDefault(p => p.GetCustomAttribute<EntityCodePropAttribute>() != null)
                                 ?? entityType.GetProperty("Code");

        // Lookup DTO props
        PropertyInfo textProp = lookupType.GetProperty("Text")!;
        PropertyInfo idProp = lookupType.GetProperty("Id")!;
        PropertyInfo avatarProp = lookupType.GetProperty("Avatar")!;
        PropertyInfo codeProp = lookupType.GetProperty("Code")!;
        PropertyInfo kvProp = lookupType.GetProperty("Kv")!; // MapField<string, string>

        // OrEmpty turns null into an empty string here. For example, Name null and Id 42 gives
        // Text "42", and a null nullable Id with a null Name gives Text "" and Id "".
        List<MemberBinding> coreBindings = new()
        {
            Expression.Bind(textProp, OrEmpty(textExpr)),
            Expression.Bind(idProp, OrEmpty(idExpr))
        };

        if (avatarSource != null)
        {
            var avatarExpr = Expression.Property(param, avatarSource); // nullable string? or string
            coreBindings.Add(Expression.Bind(avatarProp, EnsureString(avatarExpr))); // keeps null as null
        }

        // Code is chosen like Avatar, using EntityCodePropAttribute and then a property named
        // Code, and it is likewise not coalesced to an empty string.
        if (codeSource != null)
        {
            var codeExpr = Expression.Property(param, codeSource);
            coreBindings.Add(Expression.Bind(codeProp, EnsureString(codeExpr)));
        }


        MemberInitExpression newDto =
            Expression.MemberInit(
                Expression.New(lookupType.GetConstructor(Type.EmptyTypes) ??
                               throw new InvalidOperationException($"{lookupType.Name} must have a parameterless constructor.")),
                coreBindings);


        // Kv entries are added by calls made after construction, so the new DTO is held in the
        // block variable lookup rather than returned straight from MemberInit.
        ParameterExpression dtoVar = Expression.Variable(lookupType, "lookup");
        List<ParameterExpression> blockVars = new() { dtoVar };

        List<Expression> blockStmts = new()
        {
            Expression.Assign(dtoVar, newDto)
        };

        MemberExpression kvAccess = Expression.Property(dtoVar, kvProp); // Kv
        foreach (PropertyInfo src in entityType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                     .Where(p => p.GetCustomAttribute<AdditionalLookupKvAttribute>() != null))
        {
            // Each marked property gets its own string variable, so its value is converted once
            // and reused by both the blank check and the Add call.
            ParameterExpression valueVar = Expression.Variable(typeof(string), src.Name + "_val");
            blockVars.Add(valueVar);

            Expression assign = BuildNullableToString(Expression.Property(param, src));
            blockStmts.Add(Expression.Assign(valueVar, assign));

            // if (!String.IsNullOrWhiteSpace(valueVar)) dto.Kv.Add(src.Name, valueVar);
            blockStmts.Add(
                Expression.IfThen(
                    Expression.Not(Expression.Call(StringIsNullOrWhiteSpace, valueVar)),
                    Expression.Call(kvAccess, MapFieldAdd, Expression.Constant(src.Name, typeof(string)), valueVar)
                )
            );
        }

        // A block's value is its last expression, so this makes the lambda return the filled DTO.
        blockStmts.Add(dtoVar);

        BlockExpression linqBlock = Expression.Block(blockVars, blockStmts);
        return Expression.Lambda<Func<TEntity, CommonLookupResDto>>(linqBlock, param);
    }

    #region Helper Methods and Expressions

    private static readonly MethodInfo StringIsNullOrWhiteSpace =
        typeof(string).GetMethod(nameof(string.IsNullOrWhiteSpace), new[] { typeof(string) })!;

    private static readonly MethodInfo ObjectToString =
        typeof(object).GetMethod(nameof(ToString), Type.EmptyTypes)!;

    /// <summary>
    /// Add is looked up by its (string, string) signature on MapField&lt;string, string?&gt;. This
    /// is the method invoked on the DTO's Kv for each non-blank value.
    /// </summary>
    private static readonly MethodInfo MapFieldAdd =
        typeof(Google.Protobuf.Collections.MapField<string, string?>)
            .GetMethod(nameof(Dictionary<string, string>.Add), new[] { typeof(string), typeof(string) })!;

    private sealed class ParameterReplacer : ExpressionVisitor
    {
        private readonly ParameterExpression _from;
        private readonly ParameterExpression _to;

        public ParameterReplacer(ParameterExpression from, ParameterExpression to)
        {
            _from = from;
            _to = to;
        }

        protected override Expression VisitParameter(ParameterExpression node)
        {
            // Only the exact parameter instance being replaced is swapped, and all other
            // parameters are left untouched.
            return node == _from ? _to : base.VisitParameter(node);
        }
    }

    private static PropertyInfo RequireId(Type t)
        => t.GetProperty("Id", BindingFlags.Public | BindingFlags.Instance) ??
           throw new InvalidOperationException($"Type '{t.Name}' has no 'Id' property.");

    /// <summary>
    /// Default projection (Text) when not provided, where id is the given idSelector or the Id:
    /// string Name (or Title) → Name ?? id.ToString()
    /// otherwise              → id.ToString()
    /// </summary>
    private static Expression BuildDefaultText(ParameterExpression param, Type entityType, Expression idExpr)
    {
        // Title is tried only when there is no Name property at all. A Name that is not a string
        // means Text is just the id string, without checking Title.
        PropertyInfo? nameProp = entityType.GetProperty("Name", BindingFlags.Public | BindingFlags.Instance)
                        ?? entityType.GetProperty("Title", BindingFlags.Public | BindingFlags.Instance);

        Expression idStr = BuildNullableToString(idExpr);
        if (nameProp is not null && nameProp.PropertyType == typeof(string))
        {
            // x.Name ?? x.Id.ToString()
            return Expression.Coalesce(Expression.Property(param, nameProp), idStr);
        }

        return idStr;
    }

    private static Expression EnsureString(Expression expr)
        => expr.Type == typeof(string) ? expr : BuildNullableToString(expr);

    /// <summary>
    /// EnsureString runs first because Coalesce needs a string operand, so non-string ids are
    /// converted before null is replaced by "".
    /// </summary>
    private static Expression OrEmpty(Expression expr)
        => Expression.Coalesce(EnsureString(expr), Expression.Constant(string.Empty));

    /// <summary>
    /// Nullable-aware port of ToString that returns null (not string.Empty) when the source is null.
    ///
    /// Cases:
    /// - string           → as-is (but nested property access may still produce null → caller guards)
    /// - value types      → obj.ToString()
    /// - Nullable<T>      → hasValue ? value.ToString() : (string?)null
    /// - reference types  → (obj != null ? obj.ToString() : (string?)null)
    /// </summary>
    private static Expression BuildNullableToString(Expression access)
    {
        Type t = access.Type;

        // string
        if (t == typeof(string))
            return access;

        // Value types (non-nullable): call ToString directly (int, decimal, DateTime, etc.)
        if (t.IsValueType && Nullable.GetUnderlyingType(t) == null)
        {
            // A type's own parameterless ToString is preferred, and object's ToString is the
            // fallback.
            var mi = t.GetMethod(nameof(ToString), Type.EmptyTypes) ?? ObjectToString;
            return Expression.Call(access, mi);
        }

        // Nullable<T>
        Type? und = Nullable.GetUnderlyingType(t);
        if (und != null)
        {
            // Value is read only in the HasValue branch of the condition, so an empty nullable
            // yields null instead of throwing.
            var valueProp = Expression.Property(access, nameof(Nullable<int>.Value));
            var strCall = Expression.Call(valueProp,
                und.GetMethod(nameof(ToString), Type.EmptyTypes) ?? ObjectToString);
            return Expression.Condition(
                Expression.Property(access, nameof(Nullable<int>.HasValue)),
                strCall,
                Expression.Constant(null, typeof(string)));
        }

        // Reference types (or custom types): if null -> null; else obj.ToString()
        var isNotNull = Expression.NotEqual(access, Expression.Constant(null, t));
        var toStringMethod = t.GetMethod(nameof(ToString), Type.EmptyTypes);
        // When ToString is declared only on object, the call goes through a conversion to object.
        // Otherwise the type's own ToString is called directly.
        var callIfNotNull = toStringMethod != null && toStringMethod.DeclaringType != typeof(object)
            ? Expression.Call(access, toStringMethod)
            : Expression.Call(Expression.Convert(access, typeof(object)), ObjectToString);

        return Expression.Condition(isNotNull, callIfNotNull, Expression.Constant(null, typeof(string)));
    }

    #endregion
}
