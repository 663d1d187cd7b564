using System.Reflection;
using System.Text.RegularExpressions;
using BuildingBlocks.Web;
using Microsoft.Extensions.Options;


namespace BuildingBlocks.Core;

/// <summary>
/// Replaces __TOKEN__ placeholders with service values from options and with current tenant values.
/// </summary>
public class ContextValueResolver : IContextValueResolver
{
    protected readonly AppOptions _appOptions;
    protected Dictionary<string, Lazy<string>>? _contextValues;

    public ContextValueResolver(
        ICurrentTenantAndUserProvider currentTenantService,
        IOptionsMonitor<AppOptions> appOptions
    )
    {
        _appOptions = appOptions.CurrentValue;

        // Each value is computed at most once per resolver on first use. Later changes to options
        // or the current tenant are not seen by this instance.
        _contextValues = new Dictionary<string, Lazy<string>>
        {
            ["__SANEDTENANTSERVICECLUSTER__"] = new(() => appOptions.CurrentValue.ServiceClusterName),
            ["__SANEDTENANTSERVICE__"] = new(() => appOptions.CurrentValue.Name),
            ["__SERVICEPLATFORM__"] = new(() => appOptions.CurrentValue.ServicePlatform),
            
            ["__SANEDTENANTIDENTIFIER__"] = new(() => currentTenantService.GetCurrentTenantIdentifier()),
            ["__SANEDTENANTID__"] = new(() => currentTenantService.GetCurrentTenantId()),
            ["__SANEDTENANTGROUP__"] = new(() => currentTenantService.GetCurrentTenantGroupId()),
        };
    }


    /// <summary>
    /// Adjacent tokens with no separator, such as __A____B__, match as one unknown token and stay
    /// unchanged.
    /// </summary>
    private static readonly Regex _tokenRegex = new(@"__([A-Z0-9_]+)__", RegexOptions.Compiled);

    public string Resolve(string value)
    {
        // Null becomes an empty string, while whitespace-only input is returned as is.
        if (string.IsNullOrWhiteSpace(value))
            return value ?? string.Empty;

        IReadOnlyDictionary<string, Lazy<string>> contextValues = ContextValues;
        return _tokenRegex.Replace(value, match =>
        {
            string token = "__" + match.Groups[1].Value + "__";
            if (contextValues.TryGetValue(token, out Lazy<string>? contextValue))
                return contextValue.Value ?? string.Empty;

            return match.Value; // Preserve tokens that are not resolvable yet.
        });
    }

    /// <summary>
    /// Mutates the instance in place and returns the same reference.
    /// </summary>
    public T Resolve<T>(T instance) where T : class
    {
        if (instance == null) throw new ArgumentNullException(nameof(instance));

        ResolveObject(instance);

        return instance;
    }


    public IReadOnlyDictionary<string, Lazy<string>> ContextValues
    {
        get { return _contextValues!; }
    }


    /// <summary>
    /// Only public read-write, non-indexed properties are visited. Get-only nested objects and
    /// collection elements are therefore left unresolved.
    /// </summary>
    private void ResolveObject(object instance, int level = 0)
    {
        foreach (PropertyInfo prop in instance.GetType()
                     .GetProperties(BindingFlags.Public | BindingFlags.Instance)
                     .Where(x => x.CanRead && x.CanWrite && x.GetIndexParameters().Length == 0))
        {
            Type propertyType = prop.PropertyType;

            if (propertyType == typeof(string))
            {
                if (prop.GetValue(instance) is string value)
                {
                    prop.SetValue(instance, Resolve(value));
                }
            }
            else if (propertyType.IsClass && propertyType != typeof(string))
            {
                var propInstance = prop.GetValue(instance);
                if (propInstance != null)
                {
                    ResolveObject(propInstance, ++level);
                }
            }
        }
    }
}
