namespace S3BucketClient.Modules.Sync.Application.Abstractions;

/// <summary>
/// Why a notification is being made.
/// </summary>
public enum SyncNotificationKind
{
    Error,
    Conflicts,
    ApprovalNeeded,
    Paused
}

/// <summary>
/// Notifications about a job: errors; conflicts; approval needed; paused.
/// </summary>
public interface ISyncNotifier
{
    /// <summary>
    /// The job is named here, not passed by id.
    /// </summary>
    void Notify(SyncNotificationKind kind, string jobName, string message);
}
