namespace S3BucketClient.Modules.Sync.Application.DTO;

/// <summary>
/// Sync module options; <see cref="MachineName" /> falls back to the machine name
/// when the app does not set its own.
/// </summary>
public sealed class SyncOptions
{
    /// <summary>
    /// This instance's name; the machine name is the fallback.
    /// </summary>
    public string MachineName { get; init; } = Environment.MachineName;

    /// <summary>
    /// Delays between retries of a failed step.
    /// </summary>
    public IReadOnlyList<TimeSpan> RetryDelays { get; init; } =
    [
        TimeSpan.FromSeconds(10),
        TimeSpan.FromSeconds(30),
        TimeSpan.FromMinutes(2),
        TimeSpan.FromMinutes(5)
    ];

    /// <summary>How often the scheduler checks again.</summary>
    public TimeSpan SchedulerTick { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The time zone a schedule's hours are read in: the machine's local time by default.
    /// </summary>
    public TimeZoneInfo TimeZone { get; init; } = TimeZoneInfo.Local;
}
