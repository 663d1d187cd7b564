using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;

namespace BuildingBlocks.EFCore.TranslatorPlugins;

/// <summary>
/// Translates aggregate methods declared on AppDbContextBase
/// into SQL Server aggregate function expressions.
/// </summary>
internal sealed class CustomEfFunctionsAggregateTranslator(ISqlExpressionFactory sqlExpressionFactory) : IAggregateMethodCallTranslator
{
    private static readonly Type _declaringType = typeof(AppDbContextBase);
    /// <summary>
    /// Maps the method name to the SQL Server function name. Methods with names missing from this
    /// table return null, so other translators can try them.
    /// </summary>
    private static readonly Dictionary<string, string> _map = new()
    {
        ["StDev"] = "STDEV",
        ["StDevP"] = "STDEVP",
        ["Var"] = "VAR",
        ["VarP"] = "VARP",
        ["ChecksumAgg"] = "CHECKSUM_AGG",
        ["ApproxCountDistinct"] = "APPROX_COUNT_DISTINCT",
        ["StringAgg"] = "STRING_AGG"
    };

    public SqlExpression? Translate(
        MethodInfo method,
        EnumerableExpression source,
        IReadOnlyList<SqlExpression> arguments,
        IDiagnosticsLogger<DbLoggerCategory.Query> logger)
    {
        // Only handle methods declared on our DbContext
        if (method.DeclaringType != _declaringType) return null;

        // Method name lookup is exact and case-sensitive.
        if (!_map.TryGetValue(method.Name, out var sqlFunctionName))
            return null;

        // Get the column being aggregated; a Where, Distinct or OrderBy on the group is not
        // carried into these functions, so such calls are left untranslated
        if (source.Selector is not SqlExpression column
            || source.Predicate is not null || source.IsDistinct || source.Orderings.Count > 0)
            return null;

        // Compose SQL aggregate since EF expects the first argument to be the column
        var sqlArgs = new List<SqlExpression>(1 + arguments.Count) { column };
        // The aggregated column always comes first, followed by any extra method arguments in
        // their original order. For example, a call with one separator argument gives two SQL
        // arguments. Extra arguments such as the separator get their default type mapping.
        sqlArgs.AddRange(arguments.Select(a => sqlExpressionFactory.ApplyDefaultTypeMapping(a)!));

        // Create SQL aggregate function manually (no local evaluation)
        return new SqlFunctionExpression(
            functionName: sqlFunctionName,
            arguments: sqlArgs,
            nullable: true,
            argumentsPropagateNullability: sqlArgs.Select(_ => false).ToArray(),
            type: method.ReturnType,
            typeMapping: null
        );
    }
}
