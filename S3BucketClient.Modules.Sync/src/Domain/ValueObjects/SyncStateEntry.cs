namespace S3BucketClient.Modules.Sync.Domain.ValueObjects;

/// <summary>
/// One path's remembered state — what the folder looked like locally and on the
/// server after the last successful sync. It is the 3-way comparison's middle leg:
/// today versus this is what separates "changed here" from "changed there".
/// </summary>
/// <remarks>
/// <para>
/// <b>Why keep local size AND mtime, not a content hash.</b> Hashing every file
/// costs more than the sync it enables. Size+mtime per path is cheap (it is
/// <c>stat</c>, needed anyway) and catches the overwhelming majority of changes.
/// The rare same-size, same-timestamp edit is missed.
/// </para>
/// </remarks>
public sealed record SyncStateEntry(
    string Path,
    bool IsDirectory,
    long LocalSize,
    long LocalModifiedTicks,
    string? RemoteToken,
    long RemoteSize);
