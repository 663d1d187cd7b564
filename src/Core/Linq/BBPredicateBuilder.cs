/*
 * Turns a textual filter, made of a member path, an operator word and a value string, into an
 * Expression<Func<T, bool>> that IQueryable.Where can use. Build resolves the lambda parameter and
 * walks the dotted path. MakeComparison maps the operator text to a binary comparison, a string
 * method call, or a membership test. MakeBinary and MakeList convert the value text into the
 * member's type and align nullability so that Expression.MakeBinary and Contains calls accept both
 * sides. The And, AndAlso, Or, OrElse and Xor extensions join two predicates into one lambda by
 * rebinding the second predicate's parameter with SubstExpressionVisitor. The V2 methods and
 * MakeListV3 do the same work when the value already arrives as an expression.
 */
using System.Collections;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq.Expressions;
using System.Net;
using BuildingBlocks.Exceptions;
using BuildingBlocks.UtilsExtensions;
using Humanizer;
using MapsterMapper;
using Serilog;
using Serilog.Events;

namespace BuildingBlocks.Core.Linq;

/// <summary>
/// Bring in dynamically composed filter functionality onto IQueryable using Expression Trees.
/// </summary>
internal static class BBPredicateBuilder
{
    /// <summary>
    /// Builds an Expression delegate that can be used in the Where methods of IQueryable or Queryable.
    /// </summary>
    /// <typeparam name="T">The type of the IQueryable/Queryable.</typeparam>
    /// <param name="propertyName">The property name of <typeparamref name="T"/> by which the IQueryable/Queryable should be filtered. The provided property must be public and non-static.</param>
    /// <param name="comparison">The property comparison to use.</param>
    /// <param name="value">The value to which the provided property name should be compared to.</param>
    /// <returns>An Expression delegate that can be used in the Where methods of IQueryable/Queryable.</returns>
    /// <exception cref="NotSupportedException">Throws if the comparison operator is not supported.</exception>
    /// <exception cref="AmbiguousMatchException">Thrown when the binding constraints matched more than one property with the provided <paramref name="propertyName"/>.</exception>
    public static Expression<Func<T, bool>> Build<T>(string propertyName, string comparison, string value,
        Expression? right = null,
        Dictionary<string, ParameterExpression>? letVariables = null)
    {
        // When letVariables is null or empty, FirstOrDefault yields a default pair whose Key is
        // null, so the parameter is named "x". Otherwise the first entry's key is used as the
        // name.
        var paramName = letVariables?.FirstOrDefault().Key ?? "x";
        // The first entry's ParameterExpression is reused so the predicate binds to a parameter
        // the caller may already reference elsewhere. A new parameter of type T is created only
        // when no entry is given or its value is null.
        var param = letVariables != null ? letVariables.FirstOrDefault().Value : null;
        param ??= Expression.Parameter(typeof(T), name: paramName);
        // Each dot-separated segment becomes a member access on the previous expression, e.g.
        // "Address.City" gives x.Address.City. An unknown segment makes Expression.Property throw
        // before any comparison is built.
        var body = MakeComparison(propertyName
            .Split('.')
            .Aggregate((Expression)param, Expression.Property), comparison, value, right);
        return Expression.Lambda<Func<T, bool>>(body, param);
    }

    /// <summary>
    /// Same as the path-based overload, but the caller supplies the left side. Left has to be built
    /// on the ParameterExpression passed as the first letVariables entry, because that becomes the
    /// lambda's parameter here. A freshly created "x" parameter would not be the one left refers
    /// to.
    /// </summary>
    public static Expression<Func<T, bool>> Build<T>(Expression left, string comparison, string value,
        Expression? right = null,
        Dictionary<string, ParameterExpression>? letVariables = null)
    {
        var paramName = letVariables?.FirstOrDefault().Key ?? "x";
        var param = letVariables != null ? letVariables.FirstOrDefault().Value : null;
        param ??= Expression.Parameter(typeof(T), name: paramName);
        var body = MakeComparison(left, comparison, value, right);
        return Expression.Lambda<Func<T, bool>>(body, param);
    }

    /// <summary>
    /// logically And Clause that can be used in the where methods of IQueryable or Queryable.
    /// </summary>
    public static Expression<Func<T, bool>> And<T>(this Expression<Func<T, bool>> a, Expression<Func<T, bool>> b,
        LogicExpressionType logic = LogicExpressionType.And)
    {
        // a's parameter becomes the single parameter of the combined lambda.
        ParameterExpression parma = a.Parameters[0];
        // b's body still refers to b's own parameter, so the visitor swaps it for a's. Without
        // this swap the resulting lambda would reference a variable that no scope defines, and
        // compiling or translating it fails.
        var visitor = new SubstExpressionVisitor
        {
            Subst =
            {
                [b.Parameters[0]] = parma
            }
        };
        // On bool operands Expression.And is a logical AND that evaluates both sides. Any logic
        // value other than And negates b, giving a AND NOT b.
        var body = logic == LogicExpressionType.And
            ? Expression.And(a.Body, visitor.Visit(b.Body))
            : Expression.And(a.Body, Expression.Not(visitor.Visit(b.Body)));
        return Expression.Lambda<Func<T, bool>>(body, parma);
    }

    /// <summary>
    /// LogicalAndAlso clause that can be used in the where methods of IQueryable or Queryable.
    /// </summary>
    public static Expression<Func<T, bool>> AndAlso<T>(this Expression<Func<T, bool>> a, Expression<Func<T, bool>> b,
        LogicExpressionType logic = LogicExpressionType.And)
    {
        // Same parameter rebinding as in And, so both bodies read the same lambda parameter.
        ParameterExpression parma = a.Parameters[0];
        var visitor = new SubstExpressionVisitor
        {
            Subst =
            {
                [b.Parameters[0]] = parma
            }
        };
        // AndAlso short-circuits, so b is not evaluated when a is false. Any logic value other
        // than And gives a && !b.
        var body =
            logic == LogicExpressionType.And
                ? Expression.AndAlso(a.Body, visitor.Visit(b.Body))
                : Expression.AndAlso(a.Body, Expression.Not(visitor.Visit(b.Body)));
        return Expression.Lambda<Func<T, bool>>(body, parma);
    }

    /// <summary>
    /// Logically Or Clause that can be used in the where methods of IQueryable or Queryable.
    /// </summary>
    public static Expression<Func<T, bool>> Or<T>(this Expression<Func<T, bool>> a, Expression<Func<T, bool>> b)
    {
        // Passing LogicExpressionType.Or explicitly selects the three-parameter overload, which
        // takes its plain a | b branch.
        return Or(a, b, LogicExpressionType.Or);
    }

    /// <summary>
    /// Or Clause that can be used in the where methods of IQueryable or Queryable.
    /// </summary>
    public static Expression<Func<T, bool>> Or<T>(this Expression<Func<T, bool>> a, Expression<Func<T, bool>> b,
        LogicExpressionType logic = LogicExpressionType.Or)
    {
        // Same parameter rebinding as in And.
        ParameterExpression parma = a.Parameters[0];
        var visitor = new SubstExpressionVisitor
        {
            Subst =
            {
                [b.Parameters[0]] = parma
            }
        };
        // Expression.Or evaluates both operands. Any logic value other than Or gives a OR NOT b.
        var body = logic == LogicExpressionType.Or
            ? Expression.Or(a.Body, visitor.Visit(b.Body))
            : Expression.Or(a.Body, Expression.Not(visitor.Visit(b.Body)));
        return Expression.Lambda<Func<T, bool>>(body, parma);
    }

    /// <summary>
    /// logicalOr or clause that can be used in the where methods of IQueryable or Queryable.
    /// </summary>
    public static Expression<Func<T, bool>> OrElse<T>(this Expression<Func<T, bool>> a, Expression<Func<T, bool>> b,
        LogicExpressionType logic = LogicExpressionType.Or)
    {
        // Same parameter rebinding as in And.
        ParameterExpression parma = a.Parameters[0];
        var visitor = new SubstExpressionVisitor
        {
            Subst =
            {
                [b.Parameters[0]] = parma
            }
        };
        // OrElse short-circuits, so b is skipped when a is true. Any logic value other than Or
        // gives a || !b.
        var body = logic == LogicExpressionType.Or
            ? Expression.OrElse(a.Body, visitor.Visit(b.Body))
            : Expression.OrElse(a.Body, Expression.Not(visitor.Visit(b.Body)));
        return Expression.Lambda<Func<T, bool>>(body, parma);
    }

    /// <summary>
    /// Xor Clause that can be used in the where methods of IQueryable or Queryable.
    /// Exclusively Or Clause that can be used in the where methods of IQueryable or Queryable.
    /// </summary>
    public static Expression<Func<T, bool>> Xor<T>(
        this Expression<Func<T, bool>> a,
        Expression<Func<T, bool>> b, LogicExpressionType logic = LogicExpressionType.Xor)
    {
        // Same parameter rebinding as in And.
        ParameterExpression parma = a.Parameters[0];
        var visitor = new SubstExpressionVisitor
        {
            Subst =
            {
                [b.Parameters[0]] = parma
            }
        };
        // ExclusiveOr of two bools is true when exactly one side holds. Any other logic wraps the
        // XOR in Not, which is true when both sides agree. The cast to Expression lets the
        // conditional's two branches, a BinaryExpression and a UnaryExpression, share one type.
        var body = logic == LogicExpressionType.Xor
            ? (Expression)Expression.ExclusiveOr(a.Body, visitor.Visit(b.Body))
            : Expression.Not(Expression.ExclusiveOr(a.Body, visitor.Visit(b.Body)));
        return Expression.Lambda<Func<T, bool>>(body, parma);
    }

    /// <summary>
    /// Chooses the expression for an operator word. Matching is exact and case-sensitive, so an
    /// alias such as "EQ" reaches the default arm and throws NotSupportedException. When right is
    /// given, two expressions are compared and value is ignored by every arm except in and nin,
    /// which still split value.
    /// </summary>
    private static Expression MakeComparison(Expression left, string comparison,
        string value, Expression? right = null)
    {
        // The six relational arms differ only in ExpressionType and go through MakeBinary, which
        // parses value into the member's type. The string arms turn the operator into a method
        // name, e.g. "startsWith" becomes "StartsWith". They lowercase both the member and the
        // value (or the right member) first, so matching ignores case. The in and nin arms split
        // value on commas without trimming, and nin wraps the membership test in Not.
        return comparison switch
        {
            "eq" or "==" or "equals to" or "=" =>
                MakeBinary(ExpressionType.Equal, left, value, right: right),
            "neq" or "ne" or "!=" or "<>" or "not equals to" =>
                MakeBinary(ExpressionType.NotEqual, left, value, right: right),
            "gt" or "greater than" or ">" =>
                MakeBinary(ExpressionType.GreaterThan, left, value, right: right),
            "gte" or ">=" or "greater than or equal" =>
                MakeBinary(ExpressionType.GreaterThanOrEqual, left, value, right: right),
            "lt" or "less than" or "<" =>
                MakeBinary(ExpressionType.LessThan, left, value, right: right),
            "lte" or "less than or equal" or "<=" =>
                MakeBinary(ExpressionType.LessThanOrEqual, left, value, right: right),
            "contains" or "Contains" or "startsWith" or "StartsWith" or "starts with" or "endsWith" or "EndsWith"
                or "ends with" =>
                Expression.Call(MakeString(left),
                    Humanizer.InflectorExtensions.Pascalize(comparison),
                    Type.EmptyTypes,
                    // right?? if right is not null, it means that we are comparing two properties
                    right is null
                        ? Expression.Constant(value.ToLower(), typeof(string))
                        : MakeString(right)),
            "in" or "In" => MakeList(left, value.Split(','), right),
            "nin" or "NIn" or "nIn" => Expression.Not(MakeList(left, value.Split(','), right)),
            _ => throw new NotSupportedException($"Invalid comparison operator '{comparison}'.")
        };
    }

    /// <summary>
    /// Uppercases only the first character with invariant casing, e.g. "name" becomes "Name". An
    /// empty string makes val[0] throw IndexOutOfRangeException.
    /// </summary>
    public static string UpperFirstCharacters(this string val)
    {
        return char.ToUpperInvariant(val[0]) + val[1..];
    }

    /// <summary>
    /// Lowercases only the first character with invariant casing, e.g. "Name" becomes "name". An
    /// empty string throws as in UpperFirstCharacters.
    /// </summary>
    public static string LowerFirstCharacters(this string val)
    {
        return char.ToLowerInvariant(val[0]) + val[1..];
    }

    /// <summary>
    /// Builds the membership test for in and nin from comma-split codes. It tries these in order
    /// and returns the first that builds: the right member's own Contains, a List&lt;object&gt; of
    /// raw strings, a list of the member's type filled via Convert.ChangeType or Enum.Parse, the
    /// same list filled via Mapster, and finally a List&lt;string&gt;. Failures of the middle
    /// attempts are swallowed so the next one runs.
    /// </summary>
    private static Expression MakeList(Expression left, IEnumerable<string> codes, Expression? right = null)
    {
        // int, long, double, etc.
        if (right != null)
        {
            var valueType = Nullable.GetUnderlyingType(left.Type) ?? left.Type;
            var rightType = Nullable.GetUnderlyingType(right.Type) ?? right.Type;

            // When right is a collection member, e.g. a List<int> property, the test becomes
            // right.Contains(left) and codes are not used. A right side that is not IEnumerable or
            // has no public Contains falls through to the code-based attempts.
            if (rightType.IsAssignableTo(typeof(System.Collections.IEnumerable)))
            {
                var method = rightType.GetMethod("Contains");
                if (method != null)
                {
                    return Expression.Call(
                        right,
                        method,
                        left
                    );
                }
            }
        }

        // This call only builds when left's type is reference-assignable to object. For value
        // types such as int, Expression.Call throws and the catch moves on to the typed attempts.
        if (left.Type != typeof(string))
        {
            try
            {
                // Cast<object> keeps every code as its original string; nothing is converted here.
                var list = codes.Cast<object>().ToList();
                var method = typeof(List<object>).GetMethod("Contains", [typeof(object)])
                             ?? throw new AppException("Not Implemented Contains", HttpStatusCode.NotImplemented);
                return Expression.Call(Expression.Constant(list), method, left);
            }
            catch
            {
                // ignored
            }
        }

        // Generate a Contains() expression for the right type,
        // which is probably IEnumerable<sometype> but still might be castable to IEnumerable<object>
        // e.g. Contains((IEnumerable<object>)new[] {"1","2","Test"}, "Test") - success
        // e.g. Contains((IEnumerable<object>)new[] { new[] { "1" , "2" } , new[] { "Test" }}, new[] { "Test" }) - fails
        if (left.Type != typeof(string))
        {
            try
            {
                // Empty entries become null and the rest are parsed into the member's underlying
                // type, e.g. an int? member with "1,2," yields 1, 2 and null. ToList forces the
                // conversion inside the try, so a bad entry such as "abc" throws here and the
                // Mapster attempt runs next.
                var valueType = Nullable.GetUnderlyingType(left.Type) ?? left.Type;

                var result = codes.Select(value => string.IsNullOrEmpty(value)
                    ? null
                    : valueType.IsEnum // other types
                        ? Enum.Parse(valueType, value)
                        : Convert.ChangeType(value, valueType)).ToList();

                // The list uses left.Type itself, nullable included, so Contains takes exactly the
                // member's type.
                var listType = typeof(List<>).MakeGenericType(left.Type);
                var method = listType.GetMethod("Contains", [left.Type])
                             ?? throw new AppException("Not Implemented Contains", HttpStatusCode.NotImplemented);

                // The list's element type is known only at run time, so it is created and filled
                // through reflection. A null entry for a non-nullable member makes Add throw, and
                // the catch swallows that as well.
                var list = Activator.CreateInstance(listType);
                var addMethod = listType.GetMethod("Add");

                foreach (var item in result)
                    addMethod?.Invoke(list, [item]);

                // The filled list is embedded as a constant, giving list.Contains(x.Member).
                return Expression.Call(Expression.Constant(list), method, left);
            }
            catch
            {
                // ignored
            }

            try
            {
                var valueType = Nullable.GetUnderlyingType(left.Type) ?? left.Type;

                // Mapster handles target types Convert.ChangeType cannot produce, such as Guid,
                // which does not implement IConvertible.
                var mapper = new Mapper();
                var result = codes.Select(value => string.IsNullOrEmpty(value)
                    ? null
                    : valueType.IsEnum // other types
                        ? Enum.Parse(valueType, value)
                        : mapper.Map(value, typeof(string), valueType)).ToList();

                var listType = typeof(List<>).MakeGenericType(left.Type);
                var method = listType.GetMethod("Contains", [left.Type])
                             ?? throw new AppException("Not Implemented Contains", HttpStatusCode.NotImplemented);
                var list = Activator.CreateInstance(listType);
                var addMethod = listType.GetMethod("Add");

                foreach (var item in result)
                    addMethod?.Invoke(list, [item]);

                return Expression.Call(Expression.Constant(list), method, left);
            }
            catch (Exception ex)
            {
                // A failure here is written to the console, and the code falls through to the
                // string list.
                Console.WriteLine(ex.Message + ex.StackTrace);

                // ignored
            }
        }

        // Final fallback, used for string members and when every typed attempt failed. The raw
        // split strings are not trimmed, so "a, b" contains " b" but not "b", and matching is
        // exact.
        var codeList = codes.ToList();
        var stringContains = typeof(List<string>).GetMethod("Contains", [typeof(string)])
                      ?? throw new AppException("Not Implemented Contains", HttpStatusCode.NotImplemented);
        return Expression.Call(Expression.Constant(codeList), stringContains, left);
    }

    /// <summary>
    /// Lowercases any expression for the string operators. Non-string sources go through ToString
    /// first, e.g. an int 42 becomes "42" before ToLower.
    /// </summary>
    private static Expression MakeString(Expression source)
    {
        return Expression.Call(source.Type == typeof(string)
                ? source
                : Expression.Call(source, "ToString", Type.EmptyTypes), "ToLower",
            Type.EmptyTypes);
    }

    /// <summary>
    /// Builds a comparison between left and either the value text or a right expression, converting
    /// one side until both share a type. The result is passed to the two-expression overload, which
    /// aligns nullability. The provider goes to Guid.Parse and Convert.ChangeType; when it is null,
    /// Convert.ChangeType uses the current culture.
    /// </summary>
    public static Expression MakeBinary(ExpressionType type, Expression left, string? value,
        IFormatProvider? provider = null, Expression? right = null)
    {
        // Nullable is stripped so an int? member parses "5" as int.
        var valueType = Nullable.GetUnderlyingType(left.Type) ?? left.Type;
        object? safeValue = value;

        if (right == null)
        {
            if (valueType == typeof(string))
            {
                // Expression trees define no relational operators on string, so these compare
                // through CompareTo. For example, Name gt "m" becomes x.Name.CompareTo("m") > 0,
                // which is culture-sensitive.
                if (type is
                    ExpressionType.LessThan or ExpressionType.LessThanOrEqual or ExpressionType.GreaterThan
                    or ExpressionType.GreaterThanOrEqual)
                {
                    var compareMethodInfo = typeof(string).GetMethod("CompareTo", [typeof(string)]);
                    left = Expression.Call(left, compareMethodInfo!,
                        Expression.Constant(value, typeof(string)));
                    right = Expression.Constant(0);
                }
                else
                {
                    // Equality on strings uses the text as is. An empty value stays "" and is not
                    // turned into null.
                    right = Expression.Constant(safeValue, typeof(string));
                }
            }
            else
            {
                // For non-string members an empty or null value means compare with null. A
                // non-nullable member is lifted first, e.g. an int Age with "" gives (int?)x.Age
                // == null.
                if (string.IsNullOrEmpty(value))
                {
                    safeValue = null;

                    if (Nullable.GetUnderlyingType(left.Type) is null)
                        left = Expression.Convert(left, typeof(Nullable<>).MakeGenericType(left.Type));
                }
                else
                {
                    try
                    {
                        // Enums are parsed from a name or numeric text, Guids with Guid.Parse, and
                        // everything else with Convert.ChangeType, e.g. "3.5" to decimal using the
                        // provider's decimal separator.
                        safeValue = valueType.IsEnum
                            ? Enum.Parse(valueType, value)
                            : valueType == typeof(Guid)
                                ? Guid.Parse(value, provider)
                                : Convert.ChangeType(value, valueType, provider);
                    }
                    catch
                    {
                        // Any parse failure is retried through Mapster. If mapping also throws,
                        // the exception leaves Build uncaught.
                        var mapper = new Mapper();
                        safeValue = mapper.Map(value, typeof(string), valueType);
                    }
                }

                // The constant is typed as left.Type, so an int? member gets an int? constant and
                // both sides match.
                right = Expression.Constant(safeValue, left.Type);
            }
        }
        else
        {
            // Two-expression path, e.g. comparing x.Start with x.End. Here rightType is the right
            // side's type with Nullable stripped.
            var rightType = Nullable.GetUnderlyingType(right.Type) ?? right.Type;

            if (valueType == typeof(string))
            {
                if (type is
                    ExpressionType.LessThan or ExpressionType.LessThanOrEqual or ExpressionType.GreaterThan
                    or ExpressionType.GreaterThanOrEqual)
                {
                    // String members compared relationally with another expression also go through
                    // CompareTo. String equality skips this block and reaches the final MakeBinary
                    // unchanged.
                    var compareMethodInfo = typeof(string).GetMethod("CompareTo", [typeof(string)]);
                    left = Expression.Call(left, compareMethodInfo!,
                        (valueType == rightType ? right
                            : (Nullable.GetUnderlyingType(left.Type) is not null &&
                               Nullable.GetUnderlyingType(right.Type) is null)
                                ? Expression.Convert(right, valueType)
                                : right));
                    // Right is replaced with 0 so the final node reads CompareTo(...) op 0.
                    right = Expression.Constant(0);
                }
            }
            else
            {
                // A conversion happens only when the underlying types differ, so int against int?
                // is left to the nullability step below.
                if (valueType != rightType)
                {
                    // string vs enum
                    if (rightType.IsEnum && valueType == typeof(string))
                    {
                        right = Expression.Convert(right, valueType);
                    }
                    // enum vs string: expression trees have no enum-to-string conversion, so the
                    // enum's name is compared through ToString
                    else if (valueType.IsEnum && rightType == typeof(string))
                    {
                        left = Expression.Call(left, "ToString", Type.EmptyTypes);
                    }
                    // When the property types differ, a narrower numeric left side is converted
                    // to the right's type and otherwise the right side to the left's, each keeping
                    // its own nullability, e.g. an int property against a long? property becomes
                    // Convert(left, long), lifted to long? by the final MakeBinary.
                    else if (valueType.IsPrimitive && !rightType.IsEnum && Type.GetTypeCode(rightType) > Type.GetTypeCode(valueType))
                    {
                        left = Expression.Convert(left, left.Type.IsNullableType() ? typeof(Nullable<>).MakeGenericType(rightType) : rightType);
                    }
                    else
                    {
                        // Otherwise right is converted to the left's underlying type and keeps its
                        // own nullability. For example, a long member on the left and an int?
                        // member on the right give Convert(right, long?).
                        right = Expression.Convert(right, right.Type.IsNullableType() ? typeof(Nullable<>).MakeGenericType(valueType) : valueType);
                    }
                }

                // After any conversion, a nullable left still facing a non-nullable right gets
                // right lifted to left's type.
                if (Nullable.GetUnderlyingType(left.Type) is not null &&
                    Nullable.GetUnderlyingType(right.Type) is null)
                    right = Expression.Convert(right, left.Type);
            }
        }

        return MakeBinary(type, left, right);
    }

    /// <summary>
    /// Expression.MakeBinary refuses an int operand against an int? operand. So when exactly one
    /// side is nullable per IsNullableType, the other side is converted to that side's type, e.g.
    /// int vs int? becomes Convert(left, int?) == right.
    /// </summary>
    public static BinaryExpression MakeBinary(ExpressionType binaryType, Expression left, Expression right)
    {
        if (left.Type.IsNullableType() != right.Type.IsNullableType())
        {
            if (left.Type.IsNullableType())
            {
                right = Expression.Convert(right, left.Type);
            }
            else
            {
                left = Expression.Convert(left, right.Type);
            }
        }

        return Expression.MakeBinary(binaryType, left, right);
    }

    /// <summary>
    /// Unlike MakeComparison, the value is already an expression. For the string operators both
    /// sides are lowered.
    /// </summary>
    public static Expression MakeComparisonV2(Expression left, Expression value, string comparison)
    {
        // Adds more aliases than MakeComparison plus negated string operators, each wrapping its
        // call in Not. Here the value is lowered through MakeString as an expression rather than
        // as text. Unknown operators throw NotSupportedException.
        return comparison switch
        {
            "eq" or "==" or "equals to" or "equal" or "=" =>
                MakeBinaryV2(ExpressionType.Equal, left, value),
            "ne" or "<>" or "!=" or "neq" or "not equals to" or "notEqual" =>
                MakeBinaryV2(ExpressionType.NotEqual, left, value),
            "gt" or "GreaterThan" or "greater than" or ">" =>
                MakeBinaryV2(ExpressionType.GreaterThan, left, value),
            ">=" or "gte" or "greater than or equal" or "GreaterThanOrEqual" =>
                MakeBinaryV2(ExpressionType.GreaterThanOrEqual, left, value),
            "lt" or "less than" or "LessThan" or "<" =>
                MakeBinaryV2(ExpressionType.LessThan, left, value),
            "<=" or "lte" or "less than or equal" or "LessThanOrEqual" =>
                MakeBinaryV2(ExpressionType.LessThanOrEqual, left, value),
            "co" or "Contains" or "contains" or "c" =>
                Expression.Call(MakeString(left), "Contains", Type.EmptyTypes, MakeString(value)),
            "!c" or "!co" or "notContains" or "not contains" =>
                Expression.Not(Expression.Call(MakeString(left), "Contains", Type.EmptyTypes, MakeString(value))),
            "sw" or "starts with" or "StartsWith" or "startsWith" or "s" =>
                Expression.Call(MakeString(left), "StartsWith", Type.EmptyTypes, MakeString(value)),
            "!s" or "!sw" or "notStartsWith" or "not starts with" or "not startsWith" =>
                Expression.Not(Expression.Call(MakeString(left), "StartsWith", Type.EmptyTypes, MakeString(value))),
            "ew" or "ends with" or "endsWith" or "EndsWith" or "e" =>
                Expression.Call(MakeString(left), "EndsWith", Type.EmptyTypes, MakeString(value)),
            "!e" or "!ew" or "not ends with" or "notEndsWith" or "not endsWith" =>
                Expression.Not(Expression.Call(MakeString(left), "EndsWith", Type.EmptyTypes, MakeString(value))),
            "in" or "In" => MakeList(left, value),
            "nin" or "NIn" or "nIn" => Expression.Not(MakeList(left, value)),
            _ => throw new NotSupportedException($"Invalid comparison operator '{comparison}'.")
        };
    }

    /// <summary>
    /// Comparison for MakeComparisonV2, where value is already an expression. A constant whose type
    /// differs from a non-string member is parsed into the member's type. Other mismatches go to
    /// MakeBinary.
    /// </summary>
    private static Expression MakeBinaryV2(ExpressionType type, Expression left, Expression value,
        IFormatProvider? provider = null)
    {
        // Only a ConstantExpression carries a literal; for any other value safeValue stays null.
        object? safeValue = null;
        if (value is ConstantExpression constantValue)
        {
            safeValue = constantValue.Value;
        }

        // A constant of another type, usually a string from the request, is converted into the
        // property's type. A non-constant value is matched to the left side as MakeBinary does for
        // two properties.
        if (left.Type != value.Type && left.Type != typeof(string))
        {
            if (safeValue != null)
            {
                // if the left type is not the same as our value type, and our value type is not a string
                // it means that we've been passed a string value. So we need to ensure that we convert it to the left type

                var valueType = Nullable.GetUnderlyingType(left.Type) ?? left.Type;

                // For example, a constant "7" against an int? member becomes the int 7, typed as
                // int? on the next line.
                safeValue = valueType.IsEnum
                    ? Enum.Parse(valueType, safeValue.ToString()!)
                    : valueType == typeof(Guid)
                        ? Guid.Parse($"{safeValue}", provider)
                        : Convert.ChangeType(safeValue, valueType, provider);

                value = Expression.Constant(safeValue, left.Type);
            }
            else
            {
                // A non-constant value, or a constant holding null, is handed to MakeBinary as its
                // right side, which aligns types and nullability between the two expressions.
                return MakeBinary(type, left, null, provider, value);
            }
        }
        else if (left.Type == typeof(string))
        {
            // For string members only the relational operators are rewritten here; Equal and
            // NotEqual fall through to the plain binary below.
            var compareMethodInfo = typeof(string).GetMethod("CompareTo", [typeof(string)]);

            if (type is
                ExpressionType.LessThan or ExpressionType.LessThanOrEqual or ExpressionType.GreaterThan
                or ExpressionType.GreaterThanOrEqual)
            {
                ArgumentNullException.ThrowIfNull(compareMethodInfo, "CompareTo");
                var compareCallExpression = Expression.Call(left, compareMethodInfo!, value);
                safeValue = 0;
                // The 0 constant is typed from CompareTo's return type, so both operands are int.
                return Expression.MakeBinary(type, compareCallExpression,
                    Expression.Constant(safeValue, compareCallExpression.Type));
            }
        }

        // Reached for string equality, for same-typed sides and for converted constants. This call
        // does no nullability alignment of its own.
        return (Expression.MakeBinary(type, left, value));
    }

    /// <summary>
    /// Membership test for MakeComparisonV2. It gathers candidate values from a constant string,
    /// list or sequence, converts them to the member's type, and returns list.Contains(left). An
    /// empty candidate set on a non-string member becomes a null comparison instead.
    /// </summary>
    private static Expression MakeList(Expression left, Expression value)
    {
        object? safeVal = null;

        if (value is ConstantExpression constantValue)
        {
            safeVal = constantValue.Value;
        }

        var result = new List<object>();
        if (safeVal is string str)
        {
            // Empty entries are dropped and each entry is trimmed, and one enclosing pair of
            // matching single or double quotes is removed. For example, "'a', \"b\", c" yields a,
            // b and c.
            foreach (var v in str.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (v.StartsWith('\'') && v.EndsWith('\''))
                {
                    result.Add(v[1..^1]);
                }
                else if (v.StartsWith('"') && v.EndsWith('"'))
                {
                    result.Add(v[1..^1]);
                }
                else
                {
                    result.Add(v);
                }
            }
        }
        else if (safeVal is IList list)
        {
            // Lists and other sequences are copied element by element with no splitting or
            // trimming.
            foreach (var v in list)
            {
                result.Add(v);
            }
        }
        else if (safeVal is IEnumerable enumerable)
        {
            foreach (var v in enumerable)
            {
                result.Add(v);
            }
        }
        else if (safeVal is Array array)
        {
            foreach (var v in array)
            {
                result.Add(v);
            }
        }

        // int, long, double, etc.
        if (left.Type != value.Type && left.Type != typeof(string))
        {
            // Each candidate is converted through CommonHelper.To with invariant culture. Only
            // values whose runtime type equals the member's underlying type are kept, so entries
            // that come back null or as another type are dropped.
            if (result is not null && result.Count > 0)
            {
                var valueType = Nullable.GetUnderlyingType(left.Type) ?? left.Type;
                var toValueType = new Func<object?, object?>(v =>
                {
                    // Quotes are stripped here again because elements taken from a list or
                    // sequence never went through the split above.
                    if (v is string str)
                    {
                        if (str.StartsWith('\'') && str.EndsWith('\''))
                        {
                            v = str[1..^1];
                        }
                        else if (str.StartsWith('"') && str.EndsWith('"'))
                        {
                            v = str[1..^1];
                        }
                    }

                    return CommonHelper.To(v, valueType, CultureInfo.InvariantCulture);
                });


                // The list is built over the underlying type, e.g. List<int> for an int? member.
                var listType = typeof(List<>).MakeGenericType(valueType);
                var genericList = Activator.CreateInstance(listType);

                var addMethod = listType.GetMethod("Add", [valueType])
                                ?? throw new AppException("Not Implemented Add", HttpStatusCode.NotImplemented);

                var convertedValues = result.Select(toValueType)
                    .Where(e => e != null && e.GetType() == valueType).ToList();
                convertedValues.ForEach(e => { addMethod.Invoke(genericList, [e]); });

                var method = listType.GetMethod("Contains", [valueType])
                             ?? throw new AppException("Not Implemented Contains", HttpStatusCode.NotImplemented);
                return Expression.Call(
                    Expression.Constant(genericList),
                    method,
                    left);
            }
            else
            {
                // With no candidates, a non-nullable member is lifted and compared with null. For
                // example, "in" with an empty string on an int Id becomes (int?)x.Id == null.
                if (Nullable.GetUnderlyingType(left.Type) is null)
                    left = Expression.Convert(left, typeof(Nullable<>).MakeGenericType(left.Type));

                return Expression.MakeBinary(ExpressionType.Equal, left, Expression.Convert(Expression.Constant(null, left.Type), left.Type));
            }
        }

        // String members match against the ToString text of every non-null candidate.
        var genericStr = result
            .Where(e => e != null)
            .Select(e => e.ToString())
            .ToList();

        var stringContains = typeof(List<string>).GetMethod("Contains", [typeof(string)])
                      ?? throw new AppException("Not Implemented Contains", HttpStatusCode.NotImplemented);

        return Expression.Call(Expression.Constant(genericStr), stringContains, left);
    }

    /// <summary>
    /// Variant of MakeList that parses candidates the same way. For non-string members it wraps the
    /// converted values in Enumerable.OfType&lt;T&gt; and emits a static
    /// Enumerable.Contains&lt;T&gt;(values, left) call instead of an instance List.Contains.
    /// </summary>
    private static Expression MakeListV3(Expression left, Expression value)
    {
        object? safeVal = null;
        if (value is ConstantExpression constantValue)
        {
            safeVal = constantValue.Value;
        }

        var result = new List<object>();
        if (safeVal is string str)
        {
            foreach (var v in str.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (v.StartsWith('\'') && v.EndsWith('\''))
                {
                    result.Add(v[1..^1]);
                }
                else if (v.StartsWith('"') && v.EndsWith('"'))
                {
                    result.Add(v[1..^1]);
                }
                else
                {
                    result.Add(v);
                }
            }
        }
        else if (safeVal is IList list)
        {
            foreach (var v in list)
            {
                result.Add(v);
            }
        }
        else if (safeVal is IEnumerable enumerable)
        {
            foreach (var v in enumerable)
            {
                result.Add(v);
            }
        }
        else if (safeVal is Array array)
        {
            foreach (var v in array)
            {
                result.Add(v);
            }
        }

        // int, long, double, etc.
        if (left.Type != value.Type && left.Type != typeof(string))
        {
            if (result is not null && result.Count > 0)
            {
                var valueType = Nullable.GetUnderlyingType(left.Type) ?? left.Type;
                var toValueType = new Func<object?, object?>(v =>
                {
                    if (v is string str)
                    {
                        if (str.StartsWith('\'') && str.EndsWith('\''))
                        {
                            v = str[1..^1];
                        }
                        else if (str.StartsWith('"') && str.EndsWith('"'))
                        {
                            v = str[1..^1];
                        }
                    }

                    return CommonHelper.To(v, valueType, CultureInfo.InvariantCulture);
                });


                var listType = typeof(List<>).MakeGenericType(valueType);
                _ = Activator.CreateInstance(listType);

                var addMethod = listType.GetMethod("Add", [valueType])
                                ?? throw new AppException("Not Implemented Add", HttpStatusCode.NotImplemented);

                object[] convertedValues = result.Select(toValueType)
                    .Where(e => e != null && e.GetType() == valueType).ToArray();

                // OfType is located by its shape, one parameter and one generic argument, and
                // closed over the member's underlying type.
                var oftypeMethod = typeof(Enumerable).GetMethods()
                    .First(method => method.Name == "OfType" && method.GetParameters().Length == 1 &&
                                     method.IsGenericMethod && method.GetGenericArguments().Length == 1)
                    .MakeGenericMethod(valueType);
                // typedValues is an OfType sequence over the converted object array; that sequence
                // object, not a copied list, is embedded in the expression.
                var typedValues = oftypeMethod.Invoke(null, [convertedValues]);
                // The check keeps the sequence from being formatted for the log unless Debug is
                // enabled.
                if (Log.IsEnabled(LogEventLevel.Debug))
                    Log.Debug("ArrayType: {ArrayType}, ArrayValues: {ArrayValues} ", typedValues?.GetType(), typedValues);

                // Selects the two-parameter Contains(source, value), not the overload that also
                // takes a comparer.
                var methodInfo = typeof(Enumerable).GetMethods()
                    .First(method => method.Name == "Contains" && method.GetParameters().Length == 2 &&
                                     method.IsGenericMethod && method.GetGenericArguments().Length == 1)
                    .MakeGenericMethod(valueType);

                if (methodInfo == null)
                    throw new AppException("Not Implemented Contains", HttpStatusCode.NotImplemented);

                if (Log.IsEnabled(LogEventLevel.Debug))
                    Log.Debug("methodInfo: {MethodInfo}, ArrayValues: {ArrayValues} ", methodInfo, typedValues);

                var matchedValues = Expression.Constant(typedValues);
                // A static method call, so the first argument is the embedded sequence and the
                // second is the member.
                return Expression.Call(methodInfo, matchedValues, left);
            }


            // With no candidates, a non-nullable member is lifted and compared with null, as in
            // MakeList.
            if (Nullable.GetUnderlyingType(left.Type) is null)
                left = Expression.Convert(left, typeof(Nullable<>).MakeGenericType(left.Type));

            return Expression.MakeBinary(ExpressionType.Equal, left, Expression.Convert(Expression.Constant(null, left.Type), left.Type));
        }

        // Trim removes every leading and trailing single quote, then every double quote. For
        // example, "'\"a\"'" becomes a.
        var genericStr = result.Where(e => e != null).Select(e => e.ToString()?.Trim('\'')?.Trim('"')).ToList();

        var stringContains = typeof(List<string>).GetMethod("Contains", [typeof(string)])
                      ?? throw new AppException("Not Implemented Contains", HttpStatusCode.NotImplemented);

        return Expression.Call(Expression.Constant(genericStr), stringContains, left);
    }

    /// <summary>
    /// Rewrites a tree by swapping each parameter found in Subst for its mapped expression and
    /// leaves every other node as it is.
    /// </summary>
    private class SubstExpressionVisitor : ExpressionVisitor
    {
        /// <summary>
        /// Keys match by reference, because Expression does not override Equals. Only the exact
        /// ParameterExpression instance registered here is replaced.
        /// </summary>
        public readonly Dictionary<Expression, Expression> Subst = [];

        /// <summary>
        /// A parameter with no entry in Subst is returned unchanged.
        /// </summary>
        protected override Expression VisitParameter(ParameterExpression node)
        {
            return Subst.TryGetValue(node, out var newValue) ? newValue : node;
        }
    }
}
