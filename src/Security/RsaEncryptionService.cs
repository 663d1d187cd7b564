/*
 * Encrypts and decrypts UTF-8 text with RSA-OAEP SHA-256 using PEM-encoded keys, with Base64
 * ciphertext. A fresh RSA instance is created and disposed per call.
 */
using System.Security.Cryptography;
using System.Text;

namespace BuildingBlocks.Security;

public class RsaEncryptionService : IRsaEncryptionService
{
    // Encrypt plaintext using RSA public key (OAEP SHA-256)
    public string Encrypt(string plaintext, string publicKeyPem)
    {
        using var rsa = RSA.Create();
        rsa.ImportFromPem(publicKeyPem);

        byte[] data = Encoding.UTF8.GetBytes(plaintext);
        // OAEP-SHA256 caps the plaintext size. For a 2048-bit key it is 256 - 2*32 - 2 = 190
        // bytes, and longer input throws.
        byte[] encrypted = rsa.Encrypt(data, RSAEncryptionPadding.OaepSHA256);

        return Convert.ToBase64String(encrypted);
    }

    // Decrypt ciphertext using RSA private key (OAEP SHA-256)
    public string Decrypt(string cipherTextBase64, string privateKeyPem)
    {
        using var rsa = RSA.Create();
        rsa.ImportFromPem(privateKeyPem);

        // Input that is not valid Base64 throws here, before any key use.
        byte[] cipherBytes = Convert.FromBase64String(cipherTextBase64);
        byte[] decrypted = rsa.Decrypt(cipherBytes, RSAEncryptionPadding.OaepSHA256);

        return Encoding.UTF8.GetString(decrypted);
    }
}
