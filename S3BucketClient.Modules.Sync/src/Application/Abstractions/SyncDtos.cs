using S3BucketClient.Modules.Sync.Domain.Entities;
using System.Text.Json.Serialization;

namespace S3BucketClient.Modules.Sync.Application.Abstractions;

/// <summary>
/// One sync run as history: the summary line and the job page's history table.
/// Fields can stay empty: a run may end before the timestamps are set.
/// </summary>
public sealed class SyncRunRecord
{
    /// <summary>
    /// Each new record gets a fresh id; a deserialized record keeps the stored one.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTimeOffset StartedUtc { get; set; }
    public DateTimeOffset FinishedUtc { get; set; }

    /// <summary>
    /// Derived, so it is not stored. If FinishedUtc was never set, its default makes this a large
    /// negative span.
    /// </summary>
    [JsonIgnore]
    public TimeSpan Duration => FinishedUtc - StartedUtc;

    public SyncTrigger Trigger { get; set; }
    public SyncRunOutcome Outcome { get; set; }
    public int FilesUploaded { get; set; }
    public int FilesDownloaded { get; set; }
    public long BytesUploaded { get; set; }
    public long BytesDownloaded { get; set; }
    public int DeletedLocal { get; set; }
    public int DeletedRemote { get; set; }
    public int Conflicts { get; set; }
    public string? Message { get; set; }
    public List<SyncRunProblem> Errors { get; set; } = [];
    public List<SyncRunProblem> Warnings { get; set; } = [];
}

/// <summary>
/// One problem found at a run — a file that could not be transferred (or the job as a
/// whole, with an empty path).
/// </summary>
public sealed record SyncRunProblem(string Path, string Message);

/// <summary>A sync conflict as stored.</summary>
public sealed class ConflictRecord
{
    /// <summary>
    /// Empty rather than null when no path is set.
    /// </summary>
    public string Path { get; set; } = "";
    public long LocalSize { get; set; }
    public DateTimeOffset LocalModified { get; set; }
    public long RemoteSize { get; set; }
    public DateTimeOffset RemoteModified { get; set; }
    public DateTimeOffset DetectedUtc { get; set; }
}
