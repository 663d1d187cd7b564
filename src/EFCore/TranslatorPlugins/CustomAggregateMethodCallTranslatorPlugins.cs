using BuildingBlocks.CommonLinq.SqlServer.MethodCallTranslatorPlugins;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using Microsoft.EntityFrameworkCore.SqlServer.Query.Internal;
using Microsoft.EntityFrameworkCore.Storage;
using System.Reflection;

namespace BuildingBlocks.EFCore.TranslatorPlugins;

public class CustomAggregateMethodCallTranslatorPlugins : IAggregateMethodCallTranslatorPlugin
{
    /// <summary>
    /// The custom translator is appended after the provider's built-in aggregate translators, so
    /// the built-ins are asked first.
    /// </summary>
    public CustomAggregateMethodCallTranslatorPlugins(
        RelationalAggregateMethodCallTranslatorProviderDependencies dependencies)
    {
        var baseList = dependencies.GetAggregateMethodCallTranslators();
        Translators = [.. baseList, new CustomEfFunctionsAggregateTranslator()];
    }

    public IEnumerable<IAggregateMethodCallTranslator> Translators { get; }
}

public class CustomAggregateMethodCallTranslatorProvider(
    RelationalAggregateMethodCallTranslatorProviderDependencies dependencies
) : SqlServerAggregateMethodCallTranslatorProvider(dependencies)
{
    public override SqlExpression? Translate(
        IModel model,
        MethodInfo method,
        EnumerableExpression source,
        IReadOnlyList<SqlExpression> arguments,
        IDiagnosticsLogger<DbLoggerCategory.Query> logger)
    {
        // A fresh plugin list is built on every call. The first translator that returns non-null
        // wins, and the SQL Server base translation is used only when all of them decline.
        var plugins = new CustomAggregateMethodCallTranslatorPlugins(Dependencies);

        foreach (var translator in plugins.Translators)
        {
            var translated = translator.Translate(method, source, arguments, logger);
            if (translated is not null)
                return translated;
        }


        return base.Translate(model, method, source, arguments, logger);
    }
}

internal sealed class CustomEfFunctionsAggregateTranslator : IAggregateMethodCallTranslator
{
    private static readonly Type _declaringType = typeof(AppDbContextBase);

    // C# aggregate name -> SQL function name
    private static readonly Dictionary<string, string> _map = new()
    {
        ["StDev"] = "STDEV",
        ["StDevP"] = "STDEVP",
        ["Var"] = "VAR",
        ["VarP"] = "VARP",
        ["ChecksumAgg"] = "CHECKSUM_AGG",
        ["ApproxCountDistinct"] = "APPROX_COUNT_DISTINCT", // requires SQL Server 2019+
        ["StringAgg"] = "STRING_AGG",
    };

    public SqlExpression? Translate(
        MethodInfo method,
        EnumerableExpression source,
        IReadOnlyList<SqlExpression> arguments,
        IDiagnosticsLogger<DbLoggerCategory.Query> logger)
    {
        // Only marker methods declared on AppDbContextBase are handled. Every overload with a
        // mapped name matches, and the name lookup is case-sensitive.
        if (method.DeclaringType != _declaringType)
            return null;
        if (!_map.TryGetValue(method.Name, out var fn))
            return null;


        // source.Selector must be a SQL scalar expression
        if (source.Selector is not SqlExpression selector)
            return null;


        // The aggregated column comes first and extra arguments follow. For example,
        // StringAgg(x.Name, ", ") becomes STRING_AGG(Name, ', ').
        var args = new List<SqlExpression> { selector };
        args.AddRange(arguments);


        // Nullable because the aggregate can yield NULL. A NULL argument does not make the whole
        // result NULL. The type mapping is left for later inference.
        return new SqlFunctionExpression(
            functionName: fn,
            arguments: args,
            nullable: true,
            argumentsPropagateNullability: [.. args.Select(_ => false)],
            type: method.ReturnType,
            typeMapping: null);
    }
}
