/*
 * Tests the security services that the host builder registers. Every test builds a web application
 * through the same helper. The RSA and AES tests resolve services from a built host that is never
 * started. The startup test starts the host and expects options validation to fail there.
 */
using System.Security.Cryptography;
using BuildingBlocks.Security;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Xunit;

namespace BuildingBlocks.Tests.Security;

public class SecurityTests
{
    private static WebApplication Build(string? privateKeyEncryptionKey)
    {
        var builder = WebApplication.CreateBuilder();
        // Port 0 lets the OS choose a free loopback port, so starting the host cannot clash with
        // another test.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        // The key is written only when one is given, so passing null leaves the setting absent for
        // the startup test.
        if (privateKeyEncryptionKey is not null)
            builder.Configuration["RsaKeyOptions:PrivateKeyEncryptionKey"] = privateKeyEncryptionKey;
        return builder.AddCustomSecurityServices().Build();
    }

    [Fact]
    public void Rsa_round_trips_and_a_wrong_key_fails()
    {
        // The host is built but never started; resolving the service does not need a running
        // server.
        var rsa = Build("k").Services.GetRequiredService<IRsaEncryptionService>();
        using RSA key = RSA.Create(2048), other = RSA.Create(2048);

        // Encryption uses the public key PEM, and decryption uses the matching PKCS#8 private key
        // PEM.
        var cipher = rsa.Encrypt("secret text", key.ExportSubjectPublicKeyInfoPem());

        Assert.Equal("secret text", rsa.Decrypt(cipher, key.ExportPkcs8PrivateKeyPem()));
        // ThrowsAny accepts any subclass of CryptographicException, so the exact failure type for
        // a mismatched private key is left open.
        Assert.ThrowsAny<CryptographicException>(() => rsa.Decrypt(cipher, other.ExportPkcs8PrivateKeyPem()));
    }

    [Fact]
    public void Aes_round_trips_and_a_wrong_key_fails()
    {
        var aes = Build("k").Services.GetRequiredService<IAesEncryptionService>();

        // Both sides use a string passphrase rather than key bytes, so a wrong passphrase must
        // fail at decryption.
        var cipher = aes.Encrypt("secret text", "front-end key");

        Assert.Equal("secret text", aes.Decrypt(cipher, "front-end key"));
        Assert.ThrowsAny<CryptographicException>(() => aes.Decrypt(cipher, "another key"));
    }

    [Fact]
    public async Task Refuses_to_start_without_PrivateKeyEncryptionKey()
    {
        await using var app = Build(null);

        // Build succeeds without the setting; the validation error only appears when StartAsync
        // runs.
        await Assert.ThrowsAsync<OptionsValidationException>(() => app.StartAsync());
    }
}
