// Stand-in for Finbuckle.MultiTenant (not served here), written from this project's callers.
using Finbuckle.MultiTenant.Abstractions;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Finbuckle.MultiTenant.AspNetCore;

/// <summary>
/// On a request to a remote scheme's callback path, returns the tenant identifier that
/// the challenge stored in the protected state (query or form field "state").
/// </summary>
internal sealed class RemoteAuthenticationCallbackStrategy : IMultiTenantStrategy
{
    public async Task<string?> GetIdentifierAsync(HttpContext context)
    {
        var services = context.RequestServices;
        var schemes = services.GetService<IAuthenticationSchemeProvider>();
        if (schemes == null)
            return null;

        foreach (var scheme in await schemes.GetRequestHandlerSchemesAsync())
        {
            var optionsType = OptionsTypeOf(scheme.HandlerType);
            if (optionsType == null || !typeof(RemoteAuthenticationOptions).IsAssignableFrom(optionsType))
                continue;

            var monitorType = typeof(IOptionsMonitor<>).MakeGenericType(optionsType);
            var monitor = services.GetService(monitorType);
            var options = monitorType.GetMethod(nameof(IOptionsMonitor<object>.Get))!.Invoke(monitor, [scheme.Name]) as RemoteAuthenticationOptions;
            if (options == null || options.CallbackPath != context.Request.Path)
                continue;

            var stateFormat = optionsType.GetProperty("StateDataFormat")?.GetValue(options) as ISecureDataFormat<AuthenticationProperties>;
            if (stateFormat == null)
                continue;

            string? state = context.Request.Query["state"];
            if (string.IsNullOrEmpty(state) && context.Request.HasFormContentType)
                state = (await context.Request.ReadFormAsync())["state"];
            if (string.IsNullOrEmpty(state))
                continue;

            var properties = stateFormat.Unprotect(state);
            if (properties != null && properties.Items.TryGetValue(MultiTenantAuthenticationOptions.TenantIdentifierKey, out var identifier))
                return identifier;
        }
        return null;
    }

    private static Type? OptionsTypeOf(Type handlerType)
    {
        for (var t = handlerType; t != null; t = t.BaseType)
        {
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(AuthenticationHandler<>))
                return t.GetGenericArguments()[0];
        }
        return null;
    }
}
