using S3BucketClient.Modules.Sync.Domain.Entities;

namespace S3BucketClient.Modules.Sync.Domain.Services;

/// <summary>
/// When a sync job is due. Pure date math so it is unit-testable without a clock,
/// a thread or a machine that has been asleep for six hours — the last of which
/// is the reason this is not a Timer.
/// </summary>
public static class ScheduleCalculator
{
    /// <summary>
    /// Next run instant, or null when the kind is Manual and nothing is watched.
    /// <paramref name="nowUtc"/> is the floor for jobs that have never run — a
    /// brand-new job runs now.
    /// </summary>
    public static DateTimeOffset? NextRun(SyncJob job, DateTimeOffset nowUtc, TimeZoneInfo zone)
    {
        // CreatedUtc only matters for a never-run AtTime job: its first occurrence after creation
        // may already be past, which makes it due at once.
        var lastAttempt = job.LastAttemptUtc ?? job.CreatedUtc;
        DateTimeOffset? scheduled = job.Schedule.Kind switch
        {
            ScheduleKind.Interval => job.LastAttemptUtc is null
                ? nowUtc // never ran: it is due the moment it is enabled
                : lastAttempt + TimeSpan.FromMinutes(Math.Max(1, job.Schedule.IntervalMinutes)),
            ScheduleKind.AtTime => NextOccurrence(job.Schedule, lastAttempt, zone),
            _ => null // Manual: the user starts it
        };

        if (!job.WatchLocalChanges) return scheduled;

        // A job WITH a watcher still gets a periodic full scan — watcher events
        // are lossy without it. Without this the AtTime-only job would wait for
        // tomorrow morning to notice something changed this afternoon.
        var fullScan = job.LastAttemptUtc is null
            ? nowUtc
            : lastAttempt + TimeSpan.FromMinutes(Math.Max(1, job.FullScanMinutes));

        // The earlier instant wins; a Manual job with a watcher runs only on the full-scan
        // interval.
        return scheduled is null || fullScan < scheduled ? fullScan : scheduled;
    }

    /// <summary>
    /// A run exactly at the due instant counts as due.
    /// </summary>
    public static bool IsDue(SyncJob job, DateTimeOffset nowUtc, TimeZoneInfo zone) =>
        NextRun(job, nowUtc, zone) is { } due && due <= nowUtc;

    /// <summary>
    /// The next <see cref="SyncSchedule.TimeOfDay"/> strictly AFTER given instant,
    /// on an allowed weekday. 8 days of lookahead covers every weekday-subset
    /// including "after today's time, only today's weekday left".
    /// </summary>
    public static DateTimeOffset? NextOccurrence(SyncSchedule schedule, DateTimeOffset afterUtc, TimeZoneInfo zone)
    {
        // Empty Days means every weekday.
        var days = schedule.Days.Count == 0 ? Enum.GetValues<DayOfWeek>().ToList() : schedule.Days;
        // the given zone: "03:15" means the operator's morning
        var local = TimeZoneInfo.ConvertTime(afterUtc, zone);

        // Offsets 0 to 8 inclusive, so nine calendar days are tried.
        for (var offset = 0; offset <= 8; offset++)
        {
            var date = local.Date.AddDays(offset);
            if (!days.Contains(date.DayOfWeek)) continue;

            // Unspecified kind makes the zone calls read the value as that zone's wall-clock time.
            var candidate = DateTime.SpecifyKind(date + schedule.TimeOfDay, DateTimeKind.Unspecified);

            // spring-forward gap: 02:30 does not exist that day — shift it by an
            // hour so the offset lookup below uses a valid instant.
            if (zone.IsInvalidTime(candidate)) candidate = candidate.AddHours(1);

            // the offset of the instant actually named; in the fall-back hour the
            // zone's standard offset is used
            var at = new DateTimeOffset(candidate, zone.GetUtcOffset(candidate));
            // Strictly after: in UTC with 03:00 set, a last attempt at Monday 03:00:30 skips
            // Monday and yields Tuesday 03:00.
            if (at > afterUtc) return at.ToUniversalTime();
        }
        return null;
    }
}
