/*
 * Registers the AES and RSA encryption services with validated RSA key options. It offers lookups
 * that create default instances when none are registered, and derives a fixed-length key from a
 * secret.
 */
using BuildingBlocks.Core.Extensions.ServiceCollectionExtensions;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using System.Text;

namespace BuildingBlocks.Security;

public static class Extensions
{
    public static WebApplicationBuilder AddCustomSecurityServices(this WebApplicationBuilder builder)
    {
        builder.Services.AddValidatedOptions<RsaKeyOptions>();

        builder.Services.AddTransient<IAesEncryptionService, AesEncryptionService>();
        builder.Services.AddTransient<IRsaEncryptionService, RsaEncryptionService>();

        return builder;
    }

    /// <summary>
    /// Falls back to a new instance, so callers never get null even without
    /// AddCustomSecurityServices.
    /// </summary>
    public static IAesEncryptionService GetAesEncryptionService(this IServiceProvider sp)
        => sp.GetService<IAesEncryptionService>() ?? new AesEncryptionService();
    public static IRsaEncryptionService GetRsaEncryptionService(this IServiceProvider sp)
        => sp.GetService<IRsaEncryptionService>() ?? new RsaEncryptionService();

    /// <summary>
    /// A secret "abc" becomes "abc" followed by 29 '0' characters, and a 40-character secret keeps
    /// its first 32. The result is 32 bytes only when those characters are ASCII, because other
    /// characters take several UTF-8 bytes. A null secret throws.
    /// </summary>
    public static byte[] CreateFrontendCompatibleKey(string secret)
    {
        // Pad or shorten to 32 chars
        string fixedKey = secret.PadRight(32, '0').Substring(0, 32);
        return Encoding.UTF8.GetBytes(fixedKey);
    }
}
