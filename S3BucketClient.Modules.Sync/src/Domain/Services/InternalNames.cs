namespace S3BucketClient.Modules.Sync.Domain.Services;

/// <summary>
/// Names the sync layer owns for its own bookkeeping.
/// </summary>
/// <remarks>
/// <para>
/// <b>Why one place.</b> Two writers each inventing their own temporary pattern is
/// how a temporary gets mistaken for user content and synced or deleted on the
/// next pass.
/// </para>
/// <para>
/// <b>Why a leading dot.</b> Hidden from ordinary directory listings on most
/// systems.
/// </para>
/// </remarks>
public static class InternalNames
{
    /// <summary>Folder that holds files moved aside instead of being deleted.</summary>
    public const string TrashFolder = ".s3bc-trash";

    /// <summary>Marks a temporary produced inside the sync layer.</summary>
    public const string TemporaryMarker = ".s3bc-";

    /// <summary>Guarantees the temporary can never collide with a name a user chose.</summary>
    public const string TemporarySuffix = ".tmp";

    /// <summary>True for everything the sync layer produced itself.</summary>
    public static bool IsInternal(string name) =>
        name == TrashFolder
        || (name.StartsWith('.')
            && name.EndsWith(TemporarySuffix, StringComparison.Ordinal)
            && name.Contains(TemporaryMarker, StringComparison.Ordinal));

    /// <summary>
    /// Sibling name for a download in progress. A fresh GUID each time, so a stale
    /// sibling left by a canceled or failed attempt never collides with the next one.
    /// </summary>
    public static string TemporaryName(string name) =>
        $".{name}{TemporaryMarker}{Guid.NewGuid():N}{TemporarySuffix}";
}
