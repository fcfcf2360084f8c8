namespace S3BucketClient.Modules.Sync.Domain.ValueObjects;

/// <summary>
/// A per-conflict decision.
/// </summary>
public enum ConflictResolution
{
    /// <summary>
    /// LocalWins is 1 here but 2 in ConflictPolicy, so convert between them by name, not by
    /// casting.
    /// </summary>
    KeepBoth,
    LocalWins,
    RemoteWins,
    Ask
}
