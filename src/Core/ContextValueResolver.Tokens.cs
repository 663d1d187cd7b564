/*
 * Replaces __TOKEN__ placeholders in strings, or in the writable string properties of an object
 * graph, with tenant and application values. The constructor builds a table of lazily computed
 * values from the options monitor and the tenant provider. Resolve(string) looks each match up in
 * that table. Resolve<T> walks properties by reflection, calling Resolve(string) on each string
 * and recursing into class-typed values. Each lazy value is computed once on first use and then
 * reused for this resolver's lifetime.
 */
using System.Text.RegularExpressions;
using BuildingBlocks.Web;
using Microsoft.Extensions.Options;

namespace BuildingBlocks.Core;

public partial class ContextValueResolver : IContextValueResolver
{
    protected readonly AppOptions _appOptions;

    private static readonly Regex _tokenRegex =
        new Regex("__([A-Z0-9_]+)__", RegexOptions.Compiled);

    protected Dictionary<string, Lazy<string>> _contextValues;

    /// <summary>Remplace les tokens contextuels connus dans la chaîne donnée</summary>
    public string Resolve(string value)
    {
        // A null input gives an empty string, while empty or whitespace input is returned as is.
        if (string.IsNullOrWhiteSpace(value)) return value ?? string.Empty;

        var contextValues = ContextValues;

        // Regex pour capturer __TOKEN__ (tokens en majuscules avec chiffres et underscore)
        return _tokenRegex.Replace(value, match =>
        {
            // Group 1 holds only the inner name, so the underscores are added back to match the
            // table keys; "__SERVICEPLATFORM__" gives group "SERVICEPLATFORM".
            var token = "__" + match.Groups[1].Value + "__";
            // A known token whose value is null becomes an empty string.
            if (contextValues.TryGetValue(token, out var lazy)) return lazy.Value ?? string.Empty;
            return match.Value; // conserver le texte d'origine si inconnu
        });
    }

    /// <summary>Résout les tokens contextuels pour un objet donné en place</summary>
    public T Resolve<T>(T instance) where T : class
    {
        if (instance == null) throw new ArgumentNullException(nameof(instance));
        ResolveObject(instance);
        return instance;
    }

    public ContextValueResolver(ICurrentTenantAndUserProvider currentTenantService,
        IOptionsMonitor<AppOptions> appOptions)
    {
        // This snapshot is taken at construction, whereas the lazies read CurrentValue only on
        // first access.
        _appOptions = appOptions.CurrentValue;
        _contextValues = new Dictionary<string, Lazy<string>>
        {
            ["__SANEDTENANTSERVICECLUSTER__"] = new(() =>
                appOptions.CurrentValue.ServiceClusterName),
            ["__SANEDTENANTSERVICE__"] = new(() =>
                appOptions.CurrentValue.Name),
            ["__SERVICEPLATFORM__"] = new(() =>
                appOptions.CurrentValue.ServicePlatform),
            ["__SANEDTENANTIDENTIFIER__"] = new(() =>
                currentTenantService.GetCurrentTenantIdentifier()),
            ["__SANEDTENANTID__"] = new(() =>
                currentTenantService.GetCurrentTenantId()),
            ["__SANEDTENANTGROUP__"] = new(() =>
                currentTenantService.GetCurrentTenantGroupId())
        };
    }

    public IReadOnlyDictionary<string, Lazy<string>> ContextValues => _contextValues;

    /// <summary>Parcourt récursivement les propriétés et remplace tokens</summary>
    private void ResolveObject(object instance, int level = 0)
    {
        // Indexers are excluded because GetValue would need index arguments.
        var props = instance.GetType()
            .GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
            .Where(x => x.CanRead && x.CanWrite && x.GetIndexParameters().Length == 0);
        foreach (var prop in props)
        {
            var propType = prop.PropertyType;
            if (propType == typeof(string))
            {
                if (prop.GetValue(instance) is string strVal)
                    prop.SetValue(instance, Resolve(strVal));
            }
            else if (propType.IsClass && propType != typeof(string))
            {
                var nested = prop.GetValue(instance);
                if (nested != null) ResolveObject(nested, level + 1);
            }
        }
    }
}
