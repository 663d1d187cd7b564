/*
 * Turns a list of name/value pairs into member bindings for a member-init expression on a target
 * type. Lambda values are inlined by swapping their first parameter for a shared source parameter
 * through ParameterReplacer, so every binding reads from the same input.
 */
using System.Linq.Expressions;
using System.Reflection;

namespace BuildingBlocks.CommonLinq.V1;

public static class ExpressionHelper
{
    public static List<MemberBinding> CreateBindings(
        this IReadOnlyList<(string PropName, Expression Value)> fields,
        Type targetType,
        ParameterExpression sourceParam)
    {
        var bindings = new List<MemberBinding>();

        foreach (var (propName, value) in fields)
        {
            var memberInfo = targetType.GetProperty(propName);
            // Names with no public property on the target are logged to the console and skipped,
            // so the result can hold fewer bindings than fields.
            if (memberInfo == null)
            {
                Console.WriteLine($"Property '{propName}' not found on {targetType.Name}");
                continue;
            }

            Expression valueExpr;

            // Only the lambda's first parameter is swapped; for example x => x.Price with
            // sourceParam s becomes s.Price.
            if (value is LambdaExpression lambdaValue)
                valueExpr = new ParameterReplacer(lambdaValue.Parameters[0], sourceParam).Visit(lambdaValue.Body)!;
            else
                valueExpr = value;

            // Safe type conversion
            if (valueExpr.Type != memberInfo.PropertyType)
            {
                // Any type mismatch ends up wrapped in Expression.Convert, for example an int
                // value bound to a long property; Convert throws when no conversion between the
                // two types exists.
                if (memberInfo.PropertyType.IsAssignableFrom(valueExpr.Type))
                    valueExpr = Expression.Convert(valueExpr, memberInfo.PropertyType);
                else
                    valueExpr = Expression.Convert(valueExpr, memberInfo.PropertyType);
            }

            bindings.Add(Expression.Bind(memberInfo, valueExpr));
        }

        return bindings;
    }

    internal class ParameterReplacer : ExpressionVisitor
    {
        private readonly ParameterExpression _oldParam;
        private readonly Expression _newParam;

        public ParameterReplacer(ParameterExpression oldParam, Expression newParam)
        {
            _oldParam = oldParam;
            _newParam = newParam;
        }

        /// <summary>
        /// Matching is by reference, so only that exact ParameterExpression instance is replaced.
        /// </summary>
        protected override Expression VisitParameter(ParameterExpression node) =>
            node == _oldParam ? _newParam : base.VisitParameter(node);
    }
}
