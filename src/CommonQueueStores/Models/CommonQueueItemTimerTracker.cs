/*
 * Records how long a named step took, in milliseconds.
 */
namespace BuildingBlocks.CommonQueueStores.Models;

public record CommonQueueItemTimerTracker(string Fn, DateTime StartAt, DateTime EndAt, double Duration)
{
    /// <summary>
    /// A missing end defaults to now; for example start 10:00:00.000 and end 10:00:01.500 give a
    /// Duration of 1500.
    /// </summary>
    public static CommonQueueItemTimerTracker Create(string fn, DateTime startAt, DateTime? endAt = null)
    {
        endAt ??= DateTime.UtcNow;
        return new CommonQueueItemTimerTracker(fn, startAt, endAt.Value, (endAt.Value - startAt).TotalMilliseconds);
    }
}
