using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using BuildingBlocks.CommonLinq.SqlServer.MethodCallTranslatorPlugins;

namespace BuildingBlocks.EFCore.TranslatorPlugins;

public partial class CustomAggregateMethodCallTranslatorPlugins : IAggregateMethodCallTranslatorPlugin
{
}
