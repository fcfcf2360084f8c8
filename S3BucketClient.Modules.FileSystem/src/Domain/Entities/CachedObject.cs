namespace S3BucketClient.Modules.FileSystem.Domain.Entities;

/// <summary>
/// Represents a local cache entry for an object. Tracks the correspondence between an object key and a local file, and handles fresh-vs-dirty
/// determination based on dirty flags and eTags.
/// </summary>
public sealed class CachedObject
{
    /// <summary>Gets or sets the S3 object key.</summary>
    public required string ObjectKey { get; set; }

    /// <summary>Gets or sets the local cache file name.</summary>
    public required string LocalFileName { get; set; }

    /// <summary>Gets or sets the object eTag.</summary>
    public string? ETag { get; set; }

    /// <summary>Gets or sets the local file size in bytes.</summary>
    public long Size { get; set; }

    /// <summary>Gets or sets the last modified time.</summary>
    public DateTimeOffset LastModified { get; set; }

    /// <summary>Gets or sets the last access time.</summary>
    public DateTimeOffset LastAccess { get; set; }

    /// <summary>Gets or sets whether the entry has unpersisted local modifications.</summary>
    public bool IsDirty { get; set; }

    /// <summary>Checks whether the cached content is current for the given remote eTag (a dirty entry is always current).</summary>
    public bool IsCurrentFor(string? remoteETag) => IsDirty || (ETag is not null && remoteETag is not null && string.Equals(ETag, remoteETag, StringComparison.Ordinal));
}
