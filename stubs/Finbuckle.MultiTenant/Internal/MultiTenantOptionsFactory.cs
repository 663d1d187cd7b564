// Stand-in for Finbuckle.MultiTenant (not served here), written from this project's callers.
using Finbuckle.MultiTenant.Abstractions;
using Microsoft.Extensions.Options;

namespace Finbuckle.MultiTenant.Internal;

/// <summary>
/// Builds options as the default factory does, running the current tenant's actions of that name
/// after every plain Configure and before every PostConfigure. Without a tenant they are skipped.
/// </summary>
internal sealed class MultiTenantOptionsFactory<TOptions, TTenantInfo>(
    IEnumerable<IConfigureOptions<TOptions>> setups,
    IEnumerable<IPostConfigureOptions<TOptions>> postConfigures,
    IEnumerable<IValidateOptions<TOptions>> validations,
    IEnumerable<PerTenantConfigureOptions<TOptions, TTenantInfo>> perTenantSetups,
    IMultiTenantContextAccessor<TTenantInfo> accessor) : IOptionsFactory<TOptions>
    where TOptions : class
    where TTenantInfo : class, ITenantInfo, new()
{
    public TOptions Create(string name)
    {
        var options = Activator.CreateInstance<TOptions>();
        foreach (var setup in setups)
        {
            if (setup is IConfigureNamedOptions<TOptions> named)
                named.Configure(name, options);
            else if (name == Options.DefaultName)
                setup.Configure(options);
        }

        var tenant = accessor.MultiTenantContext.TenantInfo;
        if (tenant != null)
        {
            foreach (var perTenant in perTenantSetups)
            {
                if (perTenant.Name == name)
                    perTenant.Configure(options, tenant);
            }
        }

        foreach (var post in postConfigures)
            post.PostConfigure(name, options);

        var failures = new List<string>();
        foreach (var validation in validations)
        {
            var result = validation.Validate(name, options);
            if (result is { Failed: true })
                failures.AddRange(result.Failures);
        }
        if (failures.Count > 0)
            throw new OptionsValidationException(name, typeof(TOptions), failures);

        return options;
    }
}
