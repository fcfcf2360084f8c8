using System.Text.Json.Serialization;
using S3BucketClient.Modules.Sync.Domain.ValueObjects;

namespace S3BucketClient.Modules.Sync.Domain.Entities;

/// <summary>
/// One configured sync relationship as persisted by the job store.
/// </summary>
/// <remarks>
/// <para>
/// Mutable on purpose: an editor works on a <see cref="Clone"/>, so a half-filled
/// dialog never changes the stored job.
/// </para>
/// <para>
/// No credential lives here — <see cref="ConnectionId"/> is only a reference to a
/// configured connection.
/// </para>
/// </remarks>
public sealed class SyncJob
{
    /// <summary>
    /// A fresh id on every construction; Clone copies it so the edited copy still refers to the
    /// same job.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Name { get; set; } = "";

    /// <summary>The local folder.</summary>
    public string LocalPath { get; set; } = "";

    /// <summary>
    /// Only a reference; the credential it points to stays with the connection.
    /// </summary>
    public string ConnectionId { get; set; } = "";

    /// <summary>
    /// Bucket-internal root, "/" normal form. This job must never read, copy or
    /// present anything outside it.
    /// </summary>
    public string RemotePath { get; set; } = "/";

    /// <summary>
    /// Unset, this is CopyLocalToRemote, the first member: it writes only to the server and deletes
    /// nothing.
    /// </summary>
    public SyncMode Mode { get; set; }

    /// <summary>
    /// Defaults to the policy that loses no data on either side.
    /// </summary>
    public ConflictPolicy ConflictPolicy { get; set; } = ConflictPolicy.KeepBoth;

    /// <summary>
    /// A new schedule is Manual, so a new job never runs on a schedule unless it watches local
    /// changes.
    /// </summary>
    public SyncSchedule Schedule { get; set; } = new();

    /// <summary>Per-job switch for watching the local folder for changes.</summary>
    public bool WatchLocalChanges { get; set; }

    /// <summary>
    /// Watch debounce window: a folder copy that lasts minutes must produce ONE
    /// pass at its end, not one per intermediate state. Default 10 s.
    /// </summary>
    public int WatchQuietSeconds { get; set; } = 10;

    /// <summary>Periodic full scan interval for a watched job (minutes).</summary>
    public int FullScanMinutes { get; set; } = 60;

    /// <summary>Forward-slash glob patterns, gitignore-subset: "*.tmp", "build/", "!keep.tmp".</summary>
    public List<string> ExcludePatterns { get; set; } = [];

    /// <summary>Built-in exclusion sets to include, by id — see ExclusionSets.</summary>
    public List<string> ExcludeSets { get; set; } = [];

    /// <summary>
    /// Windows filesystems are case-insensitive; Linux clients must not be.
    /// Defaults to the current OS's behaviour.
    /// </summary>
    public bool ExcludeCaseSensitive { get; set; } = OperatingSystem.IsLinux();

    /// <summary>Whether hidden and system files are skipped.</summary>
    public bool SkipHiddenFiles { get; set; }

    /// <summary>Largest file the job will move at all. Null = no ceiling.</summary>
    public long? MaxFileSizeBytes { get; set; }

    /// <summary>Stop-and-ask threshold: share of files a run may delete, in percent.</summary>
    public int DeleteThresholdPercent { get; set; } = 20;

    /// <summary>Stop-and-ask threshold: number of files a run may delete.</summary>
    public int DeleteThresholdCount { get; set; } = 500;

    /// <summary>
    /// Move removed remote files to the hidden trash folder instead of deleting
    /// them. On by default.
    /// </summary>
    public bool MoveRemoteDeletesToTrash { get; set; } = true;

    /// <summary>Per-job (not global) so one job's slow link does not throttle another.</summary>
    public int Parallelism { get; set; } = 4;

    public bool ExactCompare { get; set; }

    /// <summary>Run-now and schedules both skip a paused job; a running cycle is not interrupted.</summary>
    public bool IsPaused { get; set; }

    /// <summary>
    /// ScheduleCalculator uses this as the starting point for an AtTime job that has never run.
    /// </summary>
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Null means never attempted; ScheduleCalculator then treats Interval and watched jobs as due
    /// now.
    /// </summary>
    public DateTimeOffset? LastAttemptUtc { get; set; }

    public DateTimeOffset? LastSuccessUtc { get; set; }

    public SyncRunOutcome? LastOutcome { get; set; }

    public string? LastError { get; set; }

    /// <summary>Number of deletions waiting for the user's approval, if any.</summary>
    public int? PendingApprovalDeletes { get; set; }

    /// <summary>The last run stopped at the deletion threshold and waits for the user's approval.</summary>
    [JsonIgnore]
    public bool IsAwaitingApproval => LastOutcome == SyncRunOutcome.AwaitingApproval;

    /// <summary>
    /// Lists and the schedule get fresh copies so edits on the clone never reach the original's
    /// collections. A property left out here gets its default value in the copy.
    /// </summary>
    public SyncJob Clone() => new()
    {
        Id = Id,
        Name = Name,
        LocalPath = LocalPath,
        ConnectionId = ConnectionId,
        RemotePath = RemotePath,
        Mode = Mode,
        ConflictPolicy = ConflictPolicy,
        Schedule = Schedule.Clone(),
        WatchLocalChanges = WatchLocalChanges,
        WatchQuietSeconds = WatchQuietSeconds,
        FullScanMinutes = FullScanMinutes,
        ExcludePatterns = [.. ExcludePatterns],
        ExcludeSets = [.. ExcludeSets],
        ExcludeCaseSensitive = ExcludeCaseSensitive,
        MaxFileSizeBytes = MaxFileSizeBytes,
        SkipHiddenFiles = SkipHiddenFiles,
        DeleteThresholdPercent = DeleteThresholdPercent,
        DeleteThresholdCount = DeleteThresholdCount,
        MoveRemoteDeletesToTrash = MoveRemoteDeletesToTrash,
        Parallelism = Parallelism,
        ExactCompare = ExactCompare,
        IsPaused = IsPaused,
        CreatedUtc = CreatedUtc,
        LastAttemptUtc = LastAttemptUtc,
        LastSuccessUtc = LastSuccessUtc,
        LastOutcome = LastOutcome,
        LastError = LastError,
        PendingApprovalDeletes = PendingApprovalDeletes
    };
}
