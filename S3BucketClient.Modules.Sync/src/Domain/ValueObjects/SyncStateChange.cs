namespace S3BucketClient.Modules.Sync.Domain.ValueObjects;

/// <summary>
///     A recording-only change to the sync state (no file is touched): forget a deletion the
///     user chose to undo, or absorb out-of-band changes already identical on both sides.
///     Separate from <see cref="SyncAction" /> so the action-based mass-delete and conflict
///     guards never see — and can never block or prompt for — bookkeeping.
/// </summary>
public sealed record SyncStateChange(
    /// <summary>What to record.</summary>
    StateChangeKind Kind,

    /// <summary>File path (directory form for <see cref="StateChangeKind.Forget" />).</summary>
    string Path,

    /// <summary>Local side at plan time (null for forgets).</summary>
    TreeEntry? Local,

    /// <summary>Remote side at plan time (null for forgets).</summary>
    TreeEntry? Remote
);
