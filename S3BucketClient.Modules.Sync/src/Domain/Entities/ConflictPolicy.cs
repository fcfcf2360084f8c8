namespace S3BucketClient.Modules.Sync.Domain.Entities;

/// <summary>What happens when both sides changed since the last synchronisation.</summary>
public enum ConflictPolicy
{
    KeepBoth,

    /// <summary>
    /// This applies job-wide only, because ConflictResolution has no NewerWins for a single
    /// conflict.
    /// </summary>
    NewerWins,

    LocalWins,

    RemoteWins,

    Ask
}
