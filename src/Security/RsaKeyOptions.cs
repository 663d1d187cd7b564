namespace BuildingBlocks.Security;

/// <summary>
/// PrivateKeyEncryptionKey is required, so configuration binding must supply it.
/// </summary>
public class RsaKeyOptions
{
    public int RsaKeySizeBits { get; set; } = 2048; // Default RSA key size 2048 bits (industry standard)

    public int RsaKeyExpirationDays { get; set; } = 365; // key verion lifetime

    /// <summary>
    /// Converts the day count, so the default of 365 gives a 365-day TimeSpan.
    /// </summary>
    public TimeSpan GetRsaKeyExpiration() => TimeSpan.FromDays(RsaKeyExpirationDays);

    /// <summary>
    /// Use to encrypt private key before storing in database
    /// </summary>
    public required string PrivateKeyEncryptionKey { get; set; }

    /// <summary>
    /// The expiration time of the nonce in minutes.
    /// </summary>
    public int NonceExpirationMinutes { get; set; } = 10;
}
