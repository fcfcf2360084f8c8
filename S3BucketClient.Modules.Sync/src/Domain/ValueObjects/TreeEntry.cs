namespace S3BucketClient.Modules.Sync.Domain.ValueObjects;

/// <summary>One object as it currently exists on one side.</summary>
public sealed record TreeEntry(
    /// <summary>Relative path, '/'-separated; no leading '/' (e.g. 'assets/logo.png').</summary>
    string Path,

    /// <summary>True for folders (explicit S3 folder markers count too).</summary>
    bool IsDirectory,

    /// <summary>Bytes for files; 0 for folders.</summary>
    long Size,

    /// <summary>Last-modified time in UTC — the change-detection clock on both sides.</summary>
    DateTimeOffset Modified,

    /// <summary>
    ///     Remote-only retention token (the protocol's opaque per-object fingerprint). Null locally.
    /// </summary>
    string? Token = null,

    /// <summary>Hidden attribute (Windows) — tracked so the logical diff can see flag drift.</summary>
    bool IsHidden = false
)
{
    /// <summary>Leaf name — the last path segment.</summary>
    public string Name => Path[(Path.LastIndexOf('/') + 1)..];

    /// <summary>Change-detection clock: <see cref="Modified" /> as UTC ticks.</summary>
    public long ModifiedTicks => Modified.UtcTicks;
}
