/*
 * The status of an RSA key pair; Active is its only value.
 */
namespace BuildingBlocks.Security;

public enum RsaKeyPairKeyStatus
{
    Active
}
