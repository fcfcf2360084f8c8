namespace S3BucketClient.Modules.Sync.Domain.Entities;

/// <summary>What started a run.</summary>
public enum SyncTrigger
{
    Manual,
    Schedule,
    Startup,
    Watcher,
    /// <summary>
    /// Starts a run after the user approves a waiting plan.
    /// </summary>
    Approval
}
