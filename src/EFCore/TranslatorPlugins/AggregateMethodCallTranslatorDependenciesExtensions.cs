using Microsoft.EntityFrameworkCore.Query;

namespace BuildingBlocks.CommonLinq.SqlServer.MethodCallTranslatorPlugins;

public static class AggregateMethodCallTranslatorDependenciesExtensions
{
    /// <summary>
    /// The aggregate translators of the plugins registered with EF Core.
    /// </summary>
    public static IEnumerable<IAggregateMethodCallTranslator> GetAggregateMethodCallTranslators(
        this RelationalAggregateMethodCallTranslatorProviderDependencies dependencies)
        => dependencies.Plugins.SelectMany(p => p.Translators);
}
