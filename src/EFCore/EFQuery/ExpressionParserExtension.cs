using System.Linq.Dynamic.Core;
using System.Linq.Expressions;

namespace BuildingBlocks.EFCore.EFQuery;

/// <summary>
/// Parses formula text such as <c>x.Amount * x.Line.Rate</c> into an expression over the given parameters
/// (System.Linq.Dynamic.Core syntax).
/// </summary>
public static partial class ExpressionParserExtension
{
    /// <summary>
    /// Each parameter is addressed by its dictionary key; the keys of <paramref name="constantsKv"/> can be
    /// used as named values. The result is the formula body over the given parameter instances, or null
    /// for a blank formula.
    /// </summary>
    public static Expression? GetFormulaExpressionFromString(Dictionary<string, ParameterExpression> parameters,
        string expression, Dictionary<string, object>? constantsKv = null)
    {
        if (string.IsNullOrWhiteSpace(expression))
            return null;

        var named = parameters.Select(p => p.Key == p.Value.Name ? p.Value : Expression.Parameter(p.Value.Type, p.Key))
            .ToArray();
        var body = DynamicExpressionParser.ParseLambda(ParsingConfig.Default, false, named, null, expression,
            constantsKv is null ? [] : [constantsKv]).Body;

        // Parameters keyed under another name were parsed through a renamed copy; put the caller's back.
        var map = named.Zip(parameters.Values).Where(p => p.First != p.Second)
            .ToDictionary(p => p.First, p => (Expression)p.Second);
        return map.Count == 0 ? body : new ParameterReplacer(map).Visit(body);
    }

    private sealed class ParameterReplacer(Dictionary<ParameterExpression, Expression> map) : ExpressionVisitor
    {
        protected override Expression VisitParameter(ParameterExpression node)
            => map.TryGetValue(node, out var replacement) ? replacement : node;
    }
}
