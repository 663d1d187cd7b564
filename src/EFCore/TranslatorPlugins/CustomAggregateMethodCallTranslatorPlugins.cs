/*
 * Supplies EF Core's aggregate translators for a query, extended with one custom EfFunctions
 * aggregate translator that builds SQL through the same SqlExpressionFactory.
 */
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

public partial class CustomAggregateMethodCallTranslatorPlugins : IAggregateMethodCallTranslatorPlugin
{
    public CustomAggregateMethodCallTranslatorPlugins(
        RelationalAggregateMethodCallTranslatorProviderDependencies dependencies)
    {
        // The translators from GetAggregateMethodCallTranslators are kept, and the custom one is
        // appended after them; the list is built once per plugin instance.
        var baseList = dependencies.GetAggregateMethodCallTranslators();
        Translators = [.. baseList, new CustomEfFunctionsAggregateTranslator(dependencies.SqlExpressionFactory)];
    }

    public IEnumerable<IAggregateMethodCallTranslator> Translators { get; }
}
