using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using BuildingBlocks.CommonLinq.SqlServer.MethodCallTranslatorPlugins;

namespace BuildingBlocks.EFCore.TranslatorPlugins;

public class CustomAggregateMethodCallTranslatorPlugins : IAggregateMethodCallTranslatorPlugin
{
    public CustomAggregateMethodCallTranslatorPlugins(RelationalAggregateMethodCallTranslatorProviderDependencies dependencies)
    {
        // Puts the dependency-supplied translators first and the custom STDEV/VAR family last, so
        // the built-in ones get the first chance at a method.
        Translators = [.. dependencies.GetAggregateMethodCallTranslators(), new CustomEfFunctionsAggregateTranslator()];
    }

    public IEnumerable<IAggregateMethodCallTranslator> Translators { get; }
}
