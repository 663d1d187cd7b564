using System.Linq.Expressions;
using System.Reflection;

namespace BuildingBlocks.EFCore.EFQuery;

public static partial class ExpressionParserExtension
{
    private static Type[] _letTypes = [];

    /// <summary>
    /// The assemblies whose classes a dynamic query's "let" may name, by simple or full name.
    /// </summary>
    public static void InitExpressionParserExtension(Assembly[] assemblies)
        => _letTypes = [.. _letTypes.Union(assemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsClass && !t.IsAbstract))];

    /// <summary>
    /// One parameter per "let" variable, typed by the class its value names; unknown names are left out.
    /// </summary>
    public static Dictionary<string, ParameterExpression> GetLetVariable(this Dictionary<string, string> let)
        => let.Select(l => (l.Key, Type: _letTypes.FirstOrDefault(t => t.FullName == l.Value) ?? _letTypes.FirstOrDefault(t => t.Name == l.Value)))
            .Where(l => l.Type is not null)
            .ToDictionary(l => l.Key, l => Expression.Parameter(l.Type!, l.Key));

    /// <summary>
    /// An Expression&lt;Func&lt;TEntity, Dictionary&lt;string, object&gt;&gt;&gt; over the first "let" variable:
    /// one entry per column, its value the column's formula.
    /// </summary>
    public static object GetDictionaryDynamicExpression(Dictionary<string, string> letParameters, Dictionary<string, string> expression)
    {
        var (name, parameter) = letParameters.GetLetVariable().First();
        var add = typeof(Dictionary<string, object>).GetMethod(nameof(Dictionary<string, object>.Add))!;
        var body = Expression.ListInit(Expression.New(typeof(Dictionary<string, object>)), expression.Select(column =>
            Expression.ElementInit(add, Expression.Constant(column.Key),
                Expression.Convert(GetFormulaExpressionFromString(new() { [name] = parameter }, column.Value)!, typeof(object)))));
        return Expression.Lambda(typeof(Func<,>).MakeGenericType(parameter.Type, typeof(Dictionary<string, object>)), body, parameter);
    }
}
