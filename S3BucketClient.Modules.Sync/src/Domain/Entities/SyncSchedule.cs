using System.Text.Json.Serialization;

namespace S3BucketClient.Modules.Sync.Domain.Entities;

/// <summary>
/// The whole schedule shape. One class rather than a hierarchy so the JSON store
/// stays one flat object per job.
/// </summary>
public sealed class SyncSchedule
{
    /// <summary>
    /// Unset, this is Manual, the first member.
    /// </summary>
    public ScheduleKind Kind { get; set; }

    /// <summary>For <see cref="ScheduleKind.Interval"/>.</summary>
    public int IntervalMinutes { get; set; } = 60;

    /// <summary>
    /// For <see cref="ScheduleKind.AtTime"/>, MINUTES SINCE LOCAL MIDNIGHT.
    /// </summary>
    public int TimeOfDayMinutes { get; set; } = 180; // 03:00

    /// <summary>Allowed weekdays for <see cref="ScheduleKind.AtTime"/>; empty means every day.</summary>
    public List<DayOfWeek> Days { get; set; } = [];

    /// <summary>
    /// Derived from TimeOfDayMinutes, so only the minutes are stored.
    /// </summary>
    [JsonIgnore]
    public TimeSpan TimeOfDay => TimeSpan.FromMinutes(Math.Clamp(TimeOfDayMinutes, 0, (24 * 60) - 1));

    /// <summary>
    /// Days gets a new list so the clone's weekdays can be edited independently.
    /// </summary>
    public SyncSchedule Clone() => new()
    {
        Kind = Kind,
        IntervalMinutes = IntervalMinutes,
        TimeOfDayMinutes = TimeOfDayMinutes,
        Days = [.. Days]
    };
}
