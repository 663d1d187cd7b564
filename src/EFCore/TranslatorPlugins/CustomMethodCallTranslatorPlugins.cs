using Microsoft.EntityFrameworkCore.Query;

namespace BuildingBlocks.EFCore.TranslatorPlugins;

public partial class CustomMethodCallTranslatorPlugins : IMethodCallTranslatorPlugin
{
    #region Fields and Constructors
    /// <summary>
    /// Static, so every plugin instance exposes this same list; translators added to it reach all
    /// contexts using the plugin, since Translators returns the list itself.
    /// </summary>
    public static readonly List<IMethodCallTranslator> MethodCallTranslators = [];
    #endregion

    public IEnumerable<IMethodCallTranslator> Translators => MethodCallTranslators;
}
