using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using BuildingBlocks.Abstractions.Caching;
using Microsoft.AspNetCore.Builder;

namespace BuildingBlocks.CommonQueueStores;

/// <summary>
/// آبجکت ارسال فرمان لغو یک پردازش در سراسر سیستم توزیع‌شده.
/// </summary>
/// <param name="ProcessId">شناسه پردازش هدف</param>
/// <param name="CancelAfter">اختیاری: زمان پس از آن که لغو فعال می‌شود (کاهش فشار لغو فوری برای عملیات طولانی)</param>
public record DistributedProcessCancellationToken(string ProcessId, TimeSpan? CancelAfter = null);

/// <summary>
/// فروشگاه ترد-سیف توکن‌های لغو (CancellationTokens) مبتنی بر شناسه پردازش (Process ID).
/// قابلیت‌ها:
/// <list type="bullet">
/// <item><description>ثبت همگام پردازش‌ها</description></item>
/// <item><description>لغو همگام و غیرهمگام پردازش‌ها و حذف خودکار رکورد پس از لغو</description></item>
/// <item><description>لغو زمان‌بندی‌شده پردازش (CancelAfter)</description></item>
/// <item><description>پاکسازی دوره‌ای توکن‌های لغوشده و جلوگیری از نشت حافظه (Memory Leak)</description></item>
/// </list>
/// </summary>
public class ProcessCancellationStore : IProcessCancellationStore, IDisposable
{
    private readonly ConcurrentDictionary<string, (CancellationTokenSource Cts, DateTime RegisteredAt)> _store = new();
    private readonly ILogger<ProcessCancellationStore> _logger;
    private readonly Timer _cleanupTimer;

    /// <summary>
    /// سازنده فروشگاه توکن‌های لغو.
    /// </summary>
    public ProcessCancellationStore(ILogger<ProcessCancellationStore> logger)
    {
        _logger = logger;

        // تایمر پاکسازی دوره‌ای هر ۵ دقیقه
        _cleanupTimer = new Timer(CleanupExpired, null, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5));
    }

    /* ---------- Core API ---------- */

    /// <summary>
    /// ثبت یک توکن لغو برای شناسه مشخص شده.
    /// </summary>
    public bool TryRegisterProcess(string processId, CancellationTokenSource cts, TimeSpan? timeout = null)
    {
        if (string.IsNullOrWhiteSpace(processId))
            throw new ArgumentException("Process ID cannot be empty", nameof(processId));

        var record = (Cts: cts, RegisteredAt: DateTime.UtcNow);

        // TryAdd is the only point of registration, so two callers racing on one id get exactly
        // one winner. The loser's source is disposed here, so a caller that gets false must not
        // use the source it passed in.
        if (!_store.TryAdd(processId, record))
        {
            _logger.LogWarning("Process {ProcessId} already registered", processId);
            cts.Dispose(); // آزادسازی توکن بلااستفاده
            return false;
        }

        // The timeout is armed only after the entry exists, so an early expiry always finds the
        // record to remove.
        if (timeout.HasValue)
            cts.CancelAfter(timeout.Value);

        // If the token is already cancelled, Register runs this callback at once on the calling
        // thread, so the entry can be gone before this method returns true. TryRemove keeps the
        // dispose to one path when cleanup or TryRemoveProcess races with cancellation.
        cts.Token.Register(() =>
        {
            if (_store.TryRemove(processId, out var rec))
            {
                rec.Cts.Dispose();
                _logger.LogInformation("Process {ProcessId} auto-removed after cancellation", processId);
            }
        });

        _logger.LogInformation("Process {ProcessId} registered", processId);
        return true;
    }

    /// <summary>
    /// ارسال درخواست لغو همگام پردازش.
    /// </summary>
    public bool TryCancelProcess(string processId)
    {
        if (_store.TryGetValue(processId, out var record))
        {
            try
            {
                // Cancel runs the registered callback synchronously, which removes and disposes
                // this record. The entry is therefore normally gone once this returns.
                record.Cts.Cancel();
                _logger.LogInformation("Sync cancellation for process {ProcessId}", processId);
                return true;
            }
            catch (ObjectDisposedException)
            {
                // The source was disposed by another path between the lookup and the cancel, so
                // the stale entry is dropped and the call reports failure.
                _store.TryRemove(processId, out _);
                return false;
            }
        }
        else
        {
            _logger.LogWarning("Process {ProcessId} not found for cancellation", processId);
            return false;
        }
    }

    /// <summary>
    /// ارسال غیرهمگام و فوری لغو پردازش.
    /// </summary>
    public async ValueTask<bool> TryCancelProcessAsync(string processId)
    {
        if (_store.TryGetValue(processId, out var record))
        {
            try
            {
                // CancelAsync runs the same removal callback as the sync path, but callers can
                // await it instead of blocking inside Cancel.
                await record.Cts.CancelAsync();
                _logger.LogInformation("Async cancellation for process {ProcessId}", processId);
                return true;
            }
            catch (ObjectDisposedException)
            {
                _store.TryRemove(processId, out _);
                return false;
            }
        }
        else
        {
            _logger.LogWarning("Process {ProcessId} not found for cancellation", processId);
            return false;
        }
    }

    /// <summary>
    /// تعیین برنامه‌ریزی زمانی لغو پردازش.
    /// </summary>
    public bool TryCancelAfter(string processId, TimeSpan delay)
    {
        if (_store.TryGetValue(processId, out var record))
        {
            try
            {
                // A later CancelAfter replaces any earlier schedule on the same source. For
                // example, a 30 s delay set after a 10 s timeout moves cancellation to 30 s from
                // now.
                record.Cts.CancelAfter(delay);
                _logger.LogInformation("Scheduled cancellation for process {ProcessId} in {Delay} (at {ScheduledTime})",
                    processId, delay, DateTime.UtcNow + delay);
                return true;
            }
            catch (ObjectDisposedException)
            {
                _store.TryRemove(processId, out _);
                return false;
            }
        }
        else
        {
            _logger.LogWarning("Process {ProcessId} not found for CancelAfter", processId);
            return false;
        }
    }

    /// <summary>
    /// حذف همگام و امن یک پردازش از فروشگاه.
    /// </summary>
    public bool TryRemoveProcess(string processId)
    {
        if (_store.TryRemove(processId, out var record))
        {
            // Disposing without cancelling means tokens already handed out never fire, and the
            // auto-remove callback is not run.
            record.Cts.Dispose();
            _logger.LogInformation("Process {ProcessId} removed", processId);
            return true;
        }
        return false;
    }

    /// <summary>
    /// دریافت توکن لغو پردازش جاری.
    /// </summary>
    public bool TryGetToken(string processId, out CancellationToken token)
    {
        if (_store.TryGetValue(processId, out var record))
        {
            // The token stays valid only while the source is alive. Once the entry is removed and
            // disposed, new registrations on it can throw.
            token = record.Cts.Token;
            return true;
        }
        token = default;
        return false;
    }

    /// <summary>
    /// بازبینی وضعیت جاری درخواست لغو پردازش.
    /// </summary>
    public bool IsRunning(string processId)
    {
        if (_store.TryGetValue(processId, out var record))
        {
            // An unknown id and a cancelled one both report false, so callers cannot tell them
            // apart here.
            return !record.Cts.Token.IsCancellationRequested;
        }
        return false;
    }

    /// <summary>
    /// پاکسازی دوره‌ای توکن‌های لغوشده در پس‌زمینه.
    /// </summary>
    private void CleanupExpired(object? state)
    {
        var cutoff = DateTime.UtcNow.AddHours(1);
        // Iterating a snapshot lets entries be removed during the loop without disturbing
        // enumeration.
        foreach (var kvp in _store.ToArray())
        {
            if (kvp.Value.RegisteredAt >= cutoff || kvp.Value.Cts.Token.IsCancellationRequested)
            {
                if (_store.TryRemove(kvp.Key, out var record))
                {
                    // Cancel runs first so any waiter on the token is released before the source
                    // is disposed. Errors are swallowed because the source may already be disposed
                    // by a racing path.
                    try { record.Cts.Cancel(); } catch { }
                    record.Cts.Dispose();
                    _logger.LogDebug("Cleaned up process {ProcessId}", kvp.Key);
                }
            }
        }
    }

    /* ---------- GetOrAdd Support ---------- */

    /// <summary>
    /// دریافت یا ایجاد همگام و امن توکن لغو.
    /// قابلیت استفاده در سناریوهای ارسال همزمان درخواست‌های پردازشی مشابه.
    /// </summary>
    public bool TryGetOrAdd(string processId, out CancellationTokenSource cts, TimeSpan? timeout = null)
    {
        // The return value means "already existed": true for an existing source, false when a new
        // one was created here.
        if (string.IsNullOrWhiteSpace(processId))
            throw new ArgumentException("Process ID cannot be empty", nameof(processId));

        if (_store.TryGetValue(processId, out var existing))
        {
            cts = existing.Cts;
            return true;
        }

        var newCts = new CancellationTokenSource();
        var record = (Cts: newCts, RegisteredAt: DateTime.UtcNow);

        if (_store.TryAdd(processId, record))
        {
            // The timeout applies only to a newly created source; an existing entry keeps whatever
            // schedule it already had.
            if (timeout.HasValue)
                newCts.CancelAfter(timeout.Value);

            RegisterAutoCleanup(processId, newCts);
            cts = newCts;
            _logger.LogInformation("Process {ProcessId} created via GetOrAdd", processId);
            return false;
        }
        else
        {
            // Another caller registered the id between the lookup and TryAdd. Its source wins, and
            // the one built here is never exposed.
            newCts.Dispose(); // جلوگیری از نشت حافظه
            cts = _store[processId].Cts;
            return true;
        }
    }

    /// <summary>
    /// دریافت یا ایجاد توکن لغو با استفاده از تابع کارخانه پویا.
    /// </summary>
    public CancellationTokenSource GetOrAdd(string processId, Func<string, CancellationTokenSource> factory, out bool existed)
    {
        if (string.IsNullOrWhiteSpace(processId))
            throw new ArgumentException("Process ID cannot be empty", nameof(processId));

        return GetOrAddWithFactory(processId, factory, out existed);
    }

    private CancellationTokenSource GetOrAddWithFactory(string processId, Func<string, CancellationTokenSource> factory, out bool existed)
    {
        if (_store.TryGetValue(processId, out var existing))
        {
            existed = true;
            return existing.Cts;
        }

        // The factory may run for an id that another thread adds first. Its result is then
        // disposed, so it must not return a shared or externally owned source.
        var newCts = factory(processId);
        var record = (Cts: newCts, RegisteredAt: DateTime.UtcNow);

        if (_store.TryAdd(processId, record))
        {
            RegisterAutoCleanup(processId, newCts);
            existed = false;
            _logger.LogInformation("Process {ProcessId} created via factory GetOrAdd", processId);
            return newCts;
        }
        else
        {
            newCts.Dispose();
            existed = true;
            return _store[processId].Cts;
        }
    }

    /* ---------- Helper Methods ---------- */

    /// <summary>
    /// سازوکار ترد-سیف حذف خودکار و آزادسازی توکن در زمان لغو.
    /// </summary>
    private void RegisterAutoCleanup(string processId, CancellationTokenSource cts)
    {
        cts.Token.Register(() =>
        {
            if (_store.TryRemove(processId, out var rec))
            {
                rec.Cts.Dispose();
                _logger.LogInformation("Process {ProcessId} auto-removed", processId);
            }
        });
    }

    /* ---------- Cleanup ---------- */

    /// <summary>
    /// آزادسازی فروشگاه و توقف تایمر پاکسازی پس‌زمینه.
    /// </summary>
    public void Dispose()
    {
        _cleanupTimer?.Dispose();
        // Sources are disposed without cancelling, so pending tokens never fire when the store
        // shuts down.
        foreach (var record in _store.Values)
        {
            record.Cts.Dispose();
        }
        _store.Clear();
    }
}

/// <summary>
/// متدهای الحاقی مربوط به توسعه و دسترسی آسان به فروشگاه توکن‌های لغو توزیع‌شده.
/// </summary>
public static class ProcessCancellationStoreExtensions
{
    /// <summary>
    /// دریافت یا ایجاد همگام یک توکن لغو مختص به آبجکت پردازش توزیع‌شده.
    /// </summary>
    public static CancellationTokenSource GetOrCreateProcessCancellation(
        this DistributedProcessCancellationToken processCancellation,
        IServiceProvider sp)
    {
        // The existed flag is ignored. Callers get the same source whether it was just created or
        // already registered, and CancelAfter applies only on creation.
        sp.GetRequiredService<IProcessCancellationStore>()
          .TryGetOrAdd(processCancellation.ProcessId, out var cts, processCancellation.CancelAfter);
        return cts;
    }

    /// <summary>
    /// ارسال ناهمگام فرمان لغو توزیع‌شده از طریق زیرساخت PubSub ردیس در صورت فعال بودن.
    /// </summary>
    public static async Task CancelDistributedProcessAsync(this DistributedProcessCancellationToken processCancellation,
        IServiceProvider sp)
    {
        var pubsubService = sp.GetService<IRedisPubSubService>();
        // When pub/sub is available, nothing is cancelled locally here. This instance acts only
        // through its own subscription, so it must have run UseProcessCancellationStoreAsync.
        if (pubsubService != null)
        {
            // The channel name must match the one used in UseProcessCancellationStoreAsync.
            await pubsubService.PublishAsync($"DistributedProcessCancellationToken", processCancellation);
        }
        else
        {
            var store = sp.GetRequiredService<IProcessCancellationStore>();
            if (processCancellation.CancelAfter.HasValue)
                store.TryCancelAfter(processCancellation.ProcessId, processCancellation.CancelAfter.Value);
            else
                await store.TryCancelProcessAsync(processCancellation.ProcessId);
        }
    }

    /// <summary>
    /// ثبت فروشگاه لغو پردازش در سرویس‌های برنامه.
    /// </summary>
    public static void AddProcessCancellationStore(this IServiceCollection services)
    {
        services.AddSingleton<IProcessCancellationStore, ProcessCancellationStore>();
    }

    /// <summary>
    /// راه‌اندازی گوش‌دهنده PubSub برای همگام‌سازی پردازش لغو توزیع‌شده.
    /// </summary>
    public static async Task UseProcessCancellationStoreAsync(this IApplicationBuilder app)
    {
        var pubsubService = app.ApplicationServices.GetService<IRedisPubSubService>();
        if (pubsubService != null)
        {
            var srv = app.ApplicationServices.GetRequiredService<IProcessCancellationStore>();
            // Every instance, including the publisher, receives the message and cancels only ids
            // present in its own store. Ids it does not hold just log a warning.
            await pubsubService.SubscribeAsync<DistributedProcessCancellationToken>($"DistributedProcessCancellationToken", async (_, item) =>
            {
                if (item.CancelAfter.HasValue)
                    srv.TryCancelAfter(item.ProcessId, item.CancelAfter.Value);
                else
                    await srv.TryCancelProcessAsync(item.ProcessId);
            });
        }
    }
}
