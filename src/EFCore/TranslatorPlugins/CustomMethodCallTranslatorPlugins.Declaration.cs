using Microsoft.EntityFrameworkCore.Query;
using BuildingBlocks.CommonLinq.SqlServer.MethodCallTranslatorPlugins;

namespace BuildingBlocks.EFCore.TranslatorPlugins;

public partial class CustomMethodCallTranslatorPlugins : IMethodCallTranslatorPlugin
{
}
