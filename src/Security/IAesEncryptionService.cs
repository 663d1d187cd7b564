/*
 * String encryption under a caller-supplied secret, with the ciphertext carried as Base64 text.
 */
namespace BuildingBlocks.Security;

public interface IAesEncryptionService
{
    string Encrypt(string plaintext, string secret);
    string Decrypt(string cipherTextBase64, string secret);
}
