/*
 * Extends the SQL Server aggregate translator provider so that each custom plugin translator gets
 * the first chance to translate an aggregate method call. Only calls that none of them handle go
 * on to the built-in translation.
 */
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using Microsoft.EntityFrameworkCore.SqlServer.Query.Internal;

namespace BuildingBlocks.EFCore.TranslatorPlugins;

public class CustomAggregateMethodCallTranslatorProvider : SqlServerAggregateMethodCallTranslatorProvider
{
    public CustomAggregateMethodCallTranslatorProvider(RelationalAggregateMethodCallTranslatorProviderDependencies dependencies) : base(dependencies)
    {
    }

    public override SqlExpression? Translate(IModel model, MethodInfo method, EnumerableExpression source, IReadOnlyList<SqlExpression> arguments, IDiagnosticsLogger<DbLoggerCategory.Query> logger)
    {
        // A fresh plugin set is built from this provider's dependencies on every Translate call.
        var pluginTranslators = new CustomAggregateMethodCallTranslatorPlugins(this.Dependencies);

        foreach (var translator in pluginTranslators.Translators)
        {
            // Translators are tried in order, and the first non-null result wins, so later
            // translators are never asked.
            if (translator.Translate(method, source, arguments, logger) is { } result)
                return result;
        }

        // When no plugin matches, the SQL Server base provider decides.
        return base.Translate(model, method, source, arguments, logger);
    }
}
