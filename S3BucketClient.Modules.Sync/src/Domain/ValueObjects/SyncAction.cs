namespace S3BucketClient.Modules.Sync.Domain.ValueObjects;

/// <summary>
///     One planned operation in a sync run. Immutable: a plan is a snapshot of intent taken
///     after trees are built — it never re-reads the filesystem or contacts the remote, so
///     running it later (or showing it in the dry-run report) is consistent.
/// </summary>
public sealed record SyncAction(
    /// <summary>Position within the plan — stable ordering for the report and execution.</summary>
    int Id,

    /// <summary>What to do.</summary>
    SyncActionKind Kind,

    /// <summary>Relative path, '/'-separated, directory form (no trailing slash).</summary>
    string Path,

    /// <summary>True for folder creations/deletions (carried separately for the report).</summary>
    bool IsDirectory,

    /// <summary>Bytes to transfer (uploads/downloads); 0 otherwise.</summary>
    long Size,

    /// <summary>Why — shown in the dry-run report and used to describe conflicts.</summary>
    SyncReason Reason,

    /// <summary>The local side of the change at plan time (null when absent).</summary>
    TreeEntry? Local,

    /// <summary>The remote side of the change at plan time (null when absent).</summary>
    TreeEntry? Remote,

    /// <summary>
    ///     How to resolve a <see cref="SyncActionKind.Conflict" /> action; null when not set.
    /// </summary>
    ConflictResolution? Resolution = null
)
{
    /// <summary>Stable identity across re-plans: kind + path.</summary>
    public string Key => $"{Kind}|{Path}";

    /// <summary>True for any destructive action (counted by the mass-delete guard).</summary>
    public bool IsDelete => Kind is SyncActionKind.DeleteLocal or SyncActionKind.DeleteRemote;

    /// <summary>True for actions that move file bytes (the cost estimate's transfer set).</summary>
    public bool IsTransfer => Kind is SyncActionKind.Upload or SyncActionKind.Download
        || Kind == SyncActionKind.Conflict && Resolution != ConflictResolution.Ask;
}
