namespace S3BucketClient.Modules.Sync.Domain.ValueObjects;

/// <summary>
/// Why the plan does what it does.
/// </summary>
public enum SyncReason
{
    NewLocal,
    NewRemote,
    ChangedLocal,
    ChangedRemote,
    MissingOnDestination,
    DifferentOnDestination,
    NotOnSource,
    DeletedLocally,
    DeletedRemotely,
    RestoredAfterDeletion,
    BothChanged,
    /// <summary>
    /// With no earlier state, a difference cannot be traced to either side.
    /// </summary>
    DifferentOnFirstRun,
    TypeMismatch
}
