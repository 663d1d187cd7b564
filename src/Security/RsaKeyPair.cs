/*
 * Holds one stored RSA key pair: its identifier, the PEM public key, the private key kept only in
 * encrypted form, its size, an optional expiry and a status.
 */
namespace BuildingBlocks.Security;

public class RsaKeyPair
{
    public string KeyId { get; set; } // e.g. "key2025_01"
    public string PublicKeyPem { get; set; }

    public string PrivateKeyPemEncrypted { get; set; }

    public int KeySizeBits { get; set; } = 2048;

    public DateTime? ExpiresAt { get; set; }

    public RsaKeyPairKeyStatus Status { get; set; } = RsaKeyPairKeyStatus.Active;
}
