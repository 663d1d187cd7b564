using System;
using System.Collections.Generic;

namespace BuildingBlocks.CommonQueueStores.Models;

/// <summary>
/// رکورد ممیزی یک تلاش پردازش پیام صف توزیع‌شده.
/// </summary>
/// <param name="AttemptNumber">ایندکس تلاش جاری (از ۱ شروع می‌شود).</param>
/// <param name="StartedAt">زمان آغاز پردازش تلاش.</param>
/// <param name="FinishedAt">زمان پایان پردازش تلاش.</param>
/// <param name="WorkerId">شماره شناسه پردازشگر مربوط به این تلاش.</param>
/// <param name="Success">بازخورد موفقیت در پردازش تلاش.</param>
/// <param name="ErrorMessage">متن استثنای فنی پرتاب شده در صورت شکست پردازش.</param>
/// <param name="Duration">مدت زمان صرف شده برای پردازش تلاش.</param>
public sealed record CommonQueueAttempt(
    int             AttemptNumber,
    DateTime        StartedAt,
    DateTime?       FinishedAt,
    string          WorkerId,
    bool            Success,
    string?         ErrorMessage,
    TimeSpan        Duration)
{
    /// <summary>
    /// کالکشن داده‌های کمکی سفارشی مربوط به این تلاش.
    /// </summary>
    public Dictionary<string, object>? Properties { get; set; }
}
