using Microsoft.EntityFrameworkCore.Query;
using BuildingBlocks.CommonLinq.SqlServer.MethodCallTranslatorPlugins;

namespace BuildingBlocks.EFCore.TranslatorPlugins;

public class CustomMethodCallTranslatorPlugins : IMethodCallTranslatorPlugin
{
    public static readonly List<IMethodCallTranslator> MethodCallTranslators = [];
    public IEnumerable<IMethodCallTranslator> Translators => MethodCallTranslators;
}
