using System;

namespace BuildingBlocks.EventBus.QueueStores;

public class EventBusQueueStoreOptions
{
    /// <summary>
    /// Disable restoring the eventBus queue store
    /// </summary>
    public bool IsDisabled { get; set; }

    /// <summary>
    /// InboxEnqueueLevel is the enqueue level for the inbox queue store.
    /// <para>
    /// 4 = Enqueue all events (Always keep all events)
    /// 3 = Enqueue only faild events
    /// 2 = Enqueue only last faild events
    /// 1 = Enqueue only deadletter events (never)
    /// </para>
    /// </summary>
    public int InboxEnqueueLevel { get; set; }

    /// <summary>
    /// OutboxEnqueueLevel is the enqueue level for the outbox queue store.
    /// <para>
    /// 4 = Enqueue all events (Always keep all events)
    /// 3 = Enqueue only faild events (failed = 2, deadletter = 1)
    /// 2 = Enqueue only last faild events (failed = 0, deadletter = 1)
    /// 1 = Enqueue only deadletter events (never)(failed = 0, deadletter = 0)
    /// </para>
    /// </summary>
    public int OutboxEnqueueLevel { get; set; }

    /// <summary>
    /// How far back in time to look for inbox events to restore
    /// </summary>
    public int InboxTTLFromHours { get; set; }
    /// <summary>
    /// Zero or negative selects the fallback in GetInboxFailedTTL.
    /// </summary>
    public int InboxFailedTTLHours { get; set; }
    /// <summary>
    /// Zero or negative selects the fallback in GetInboxDefaultTTL.
    /// </summary>
    public int InboxDefaultTTLHours { get; set; }
    public string StoreType { get; set; } = default!;
    /// <summary>
    /// Use an isolated store for inbox events with 
    /// a dedicated database and a different collection / table name.
    /// <para>This is useful when <strong>OutboxEnqueueLevel</strong> is <strong>4 = Always keep all events</strong> but you want to have a different retention policy for inbox events.</para>
    /// <para>Default: false (shared store with outbox events)</para>
    /// <para>Isolated collection / table name will be <i>Inbox{CommonQueueStoreOptions:QueueName}({CommonQueueStoreOptions:ServiceName})</i></para>
    /// <para>*** if <strong>OutboxEnqueueLevel</strong> is <strong>= 4</strong> and <strong>UseIsolatedInboxStore</strong> is <strong>false</strong>, then all events will be stored in the same store (no isolation).</para>
    /// </summary>
    public bool UseIsolatedInboxStore { get; set; }

    /// <summary>
    /// Non-positive hours fall back to a fixed default: for example 0 or -1 gives 30 days, while 48
    /// gives two days.
    /// </summary>
    public TimeSpan GetInboxFailedTTL()
    {
        return InboxFailedTTLHours > 0
            ? TimeSpan.FromHours(InboxFailedTTLHours)
            : TimeSpan.FromDays(30);
    }

    /// <summary>
    /// Same rule as the failed TTL, with a 3-day fallback when InboxDefaultTTLHours is zero or
    /// negative.
    /// </summary>
    public TimeSpan GetInboxDefaultTTL()
    {
        return InboxDefaultTTLHours > 0
            ? TimeSpan.FromHours(InboxDefaultTTLHours)
            : TimeSpan.FromDays(3);
    }

    /// <summary>
    /// Levels above 4 also count as "keep all", because the checks are lower bounds rather than
    /// exact matches.
    /// </summary>
    internal bool InboxEnqueueAllEvents()
    {
        return InboxEnqueueLevel >= 4;
    }

    /// <summary>
    /// True at level 2 and above, so any level that keeps failed events also keeps the last failed
    /// one.
    /// </summary>
    internal bool InboxEnqueueLastFaild()
    {
        return InboxEnqueueLevel >= 2;
    }

    /// <summary>
    /// Dead-letter events are kept at every level, including 0 and negative values.
    /// </summary>
    internal bool InboxEnqueueDead()
    {
        return true;
    }

    /// <summary>
    /// True at level 3 and above; level 2 keeps only the last failure, not every failed attempt.
    /// </summary>
    internal bool InboxEnqueueAnyFaild()
    {
        return InboxEnqueueLevel >= 3;
    }
}
