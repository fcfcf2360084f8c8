namespace S3BucketClient.Modules.Sync.Application.Abstractions;

/// <summary>A notifier that tells nobody.</summary>
public sealed class NullSyncNotifier : ISyncNotifier
{
    /// <summary>
    /// Does nothing, so a caller always has a notifier even when nothing should be shown.
    /// </summary>
    public void Notify(SyncNotificationKind kind, string jobName, string message)
    {
    }
}
