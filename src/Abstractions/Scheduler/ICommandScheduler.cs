/*
 * Schedules internal commands, singly or as arrays, in three ways: without a time, at a given
 * DateTimeOffset, or on a named cron schedule. The timed and recurring overloads take an optional
 * description instead of a cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BuildingBlocks.Core;
using BuildingBlocks.Core.Event;

namespace BuildingBlocks.Abstractions.Scheduler;

public interface ICommandScheduler
{
    Task ScheduleAsync(IInternalCommand command, CancellationToken cancellationToken = default);

    Task ScheduleAsync(IInternalCommand[] commands, CancellationToken cancellationToken = default);

    Task ScheduleAsync(IInternalCommand command, DateTimeOffset scheduleAt, string? description = null);

    Task ScheduleAsync(IInternalCommand[] commands, DateTimeOffset scheduleAt, string? description = null);

    Task ScheduleRecurringAsync(IInternalCommand command, string name, string cronExpression, string? description = null);
}
