using Microsoft.EntityFrameworkCore;

namespace BuildingBlocks.EFCore;

/// <summary>
/// Base DbContext. The static methods are aggregate markers for group queries: the SQL Server
/// translator plugins turn each call into the same-named SQL aggregate, so they never run in memory.
/// </summary>
public abstract class AppDbContextBase : DbContext
{
    public static string StringAgg(IEnumerable<string> values, string separator) => throw NotTranslated();

    public static double? StDev(IEnumerable<double?> values) => throw NotTranslated();

    public static double? StDevP(IEnumerable<double?> values) => throw NotTranslated();

    public static double? Var(IEnumerable<double?> values) => throw NotTranslated();

    public static double? VarP(IEnumerable<double?> values) => throw NotTranslated();

    public static int? ChecksumAgg(IEnumerable<int?> values) => throw NotTranslated();

    private static NotSupportedException NotTranslated()
        => new("This aggregate is translated to SQL Server SQL inside an EF Core query and cannot run in memory.");
}
