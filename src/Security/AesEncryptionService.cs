/*
 * Encrypts and decrypts strings with AES-GCM under a key that
 * Extensions.CreateFrontendCompatibleKey derives from the secret, with a 12-byte nonce and a
 * 16-byte tag. Each Encrypt call draws a fresh random nonce, so the same plaintext encrypts
 * differently each time. Decrypt accepts only that exact Base64 layout.
 */
using System.Security.Cryptography;
using System.Text;

namespace BuildingBlocks.Security;

public class AesEncryptionService : IAesEncryptionService
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    // Encrypt plaintext with AES-256-GCM; the result is Base64 of nonce | ciphertext | tag
    public string Encrypt(string plaintext, string secret)
    {
        using var aes = new AesGcm(Extensions.CreateFrontendCompatibleKey(secret), TagSize);

        byte[] data = Encoding.UTF8.GetBytes(plaintext);
        // The ciphertext is as long as the UTF-8 plaintext, so a 5-byte plaintext gives a 33-byte
        // buffer (12 + 5 + 16).
        byte[] result = new byte[NonceSize + data.Length + TagSize];
        // The nonce is written straight into the first bytes of the result, so it travels with the
        // ciphertext.
        var nonce = result.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        aes.Encrypt(nonce, data, result.AsSpan(NonceSize, data.Length), result.AsSpan(NonceSize + data.Length));

        return Convert.ToBase64String(result);
    }

    // Decrypt Base64 of nonce | ciphertext | tag; a wrong key or altered ciphertext throws
    public string Decrypt(string cipherTextBase64, string secret)
    {
        using var aes = new AesGcm(Extensions.CreateFrontendCompatibleKey(secret), TagSize);

        byte[] input = Convert.FromBase64String(cipherTextBase64);
        // Input shorter than 28 bytes makes this negative, and allocating the array then throws.
        int length = input.Length - NonceSize - TagSize;
        byte[] decrypted = new byte[length];
        aes.Decrypt(input.AsSpan(0, NonceSize), input.AsSpan(NonceSize, length), input.AsSpan(NonceSize + length), decrypted);

        return Encoding.UTF8.GetString(decrypted);
    }
}
