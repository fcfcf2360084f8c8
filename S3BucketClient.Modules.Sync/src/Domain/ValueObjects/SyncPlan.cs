namespace S3BucketClient.Modules.Sync.Domain.ValueObjects;

/// <summary>
///     The engine's output for one run: ordered actions plus the cost/safety data the UI needs
///     before any file moves. Pure data — cheap to recompute, never persisted.
/// </summary>
public sealed record SyncPlan(
    IReadOnlyList<SyncAction> Actions,
    IReadOnlyList<SyncStateChange> StateChanges,
    int LocalFiles,
    int RemoteFiles,
    int StateFiles,
    int ExcludedEntries
)
{
    /// <summary>Nothing to do on either side or in the bookkeeping.</summary>
    public static SyncPlan Empty { get; } = new([], [], 0, 0, 0, 0);

    /// <summary>File-level deletions on either side (folders excluded).</summary>
    public int DeleteFileCount => Actions.Count(action => action.IsDelete && !action.IsDirectory);

    /// <summary>
    ///     The file counts of the sides that have file deletions, added up — the mass-delete
    ///     guard's denominator.
    /// </summary>
    public int DeleteBase => (Actions.Any(action => action.Kind is SyncActionKind.DeleteRemote && !action.IsDirectory) ? RemoteFiles : 0)
                             + (Actions.Any(action => action.Kind is SyncActionKind.DeleteLocal && !action.IsDirectory) ? LocalFiles : 0);

    /// <summary>Total upload payload.</summary>
    public long UploadBytes => Actions.Where(action => action.Kind == SyncActionKind.Upload).Sum(action => action.Size);

    /// <summary>Total download payload.</summary>
    public long DownloadBytes => Actions.Where(action => action.Kind == SyncActionKind.Download).Sum(action => action.Size);

    /// <summary>Total bytes that will actually cross the wire (incl. conflicts the user will press through to).</summary>
    public long TransferBytes => Actions.Where(action => action.IsTransfer).Sum(action => action.Size);

    /// <summary>True when the plan holds no actions.</summary>
    public bool IsEmpty => Actions.Count == 0;

    /// <summary>
    ///     True when the file deletions exceed the configured guard: more than
    ///     <paramref name="count" /> files, or more than <paramref name="percent" /> percent of
    ///     <see cref="DeleteBase" />.
    /// </summary>
    public bool ExceedsDeleteThreshold(int percent, int count)
    {
        var deletes = DeleteFileCount;
        // A plan without file deletions never trips the guard, even when count or percent is zero.
        if (deletes == 0)
        {
            return false;
        }

        // Widening to long keeps deletes * 100 from overflowing int. A base of at least one means
        // a zero DeleteBase is compared as one file rather than letting any deletion beat zero.
        // Both tests are strict: with percent 10 and a base of 200, 20 deletes pass (2000 > 2000
        // is false) but 21 trip the guard.
        return deletes > count || deletes * 100L > (long)percent * Math.Max(1, DeleteBase);
    }
}
