namespace BuildingBlocks.EFCore;

/// <summary>
/// SQL Server aggregate markers for group projections. They only run as SQL, translated by
/// CustomEfFunctionsAggregateTranslator; one overload per name.
/// </summary>
public abstract class AppDbContextBase
{
    public static string StringAgg(IEnumerable<string> source, string separator) => throw NotTranslated();

    public static double? StDev(IEnumerable<double?> source) => throw NotTranslated();

    public static double? StDevP(IEnumerable<double?> source) => throw NotTranslated();

    public static double? Var(IEnumerable<double?> source) => throw NotTranslated();

    public static double? VarP(IEnumerable<double?> source) => throw NotTranslated();

    public static int? ChecksumAgg(IEnumerable<int?> source) => throw NotTranslated();

    private static InvalidOperationException NotTranslated() => new("This aggregate runs only as SQL inside an EF Core query.");
}
