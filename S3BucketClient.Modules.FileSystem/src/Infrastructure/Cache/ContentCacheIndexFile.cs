using S3BucketClient.Modules.FileSystem.Domain.Entities;

namespace S3BucketClient.Modules.FileSystem.Infrastructure.Cache;

/// <summary>
/// On-disk shape of the persisted content-cache index. Versioned so a
/// future format change can invalidate (or migrate) cleanly; v1 is the
/// only format produced today.
/// </summary>
public sealed class ContentCacheIndexFile
{
    /// <summary>
    /// A new index starts at version 1, the only format currently written.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;

    /// <summary>
    /// Starts empty, so a new index lists no items instead of null.
    /// </summary>
    public List<CachedObject> Objects { get; set; } = new();
}
