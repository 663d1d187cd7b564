using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using BuildingBlocks.CommonLinq.V1;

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
        return named.Zip(parameters.Values).Where(p => p.First != p.Second)
            .Aggregate(body, (current, p) => new ExpressionHelper.ParameterReplacer(p.First, p.Second).Visit(current));
    }
}
