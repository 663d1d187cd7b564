/*
 * Encrypts with a PEM public key and decrypts Base64 ciphertext with a PEM private key.
 */
namespace BuildingBlocks.Security;

public interface IRsaEncryptionService
{
    string Encrypt(string plaintext, string publicKeyPem);
    string Decrypt(string cipherTextBase64, string privateKeyPem);
}
