/*
 * Lock level enumeration whose only member is Session.
 */
namespace BuildingBlocks.Core;

public enum AcquireAppLockLevel
{
    Session
}
