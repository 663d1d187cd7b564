/*
 * Where an app lock lives: in Redis (distributed) or in process (local).
 */
namespace BuildingBlocks.Core;

public enum AcquireAppLockType
{
    Distributed,
    Local
}
