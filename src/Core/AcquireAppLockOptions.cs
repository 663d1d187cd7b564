/*
 * Immutable settings for acquiring an app lock; only the key must be given, the rest have
 * defaults.
 */
using System;

namespace BuildingBlocks.Core;

public record AcquireAppLockOptions
{
    public AcquireAppLockType Type { get; init; } = AcquireAppLockType.Distributed;
    public AcquireAppLockLevel Level { get; init; } = AcquireAppLockLevel.Session;
    /// <summary>
    /// The required modifier makes the compiler reject any initializer that omits the key.
    /// </summary>
    public required string Key { get; init; }
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(value: 30);
}
