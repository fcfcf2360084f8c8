namespace S3BucketClient.Modules.FileSystem.Application;

/// <summary>
/// File system settings (<c>FileSystem</c> section).
/// </summary>
public sealed class FileSystemOptions
{
    /// <summary>Gets or sets the root folder for bucket content cache files (default: a cache folder under the application data directory).</summary>
    public string? CacheDirectory { get; set; }

    /// <summary>Gets or sets the disk cache size limit in megabytes (default: 2048).</summary>
    public long MaxCacheSizeMegabytes { get; set; } = 2048;

    /// <summary>Gets or sets the attribute and directory-listing cache duration (default: 30 seconds).</summary>
    public TimeSpan DirectoryListingTtl { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>Gets or sets the multipart upload threshold in megabytes (default: 16).</summary>
    public long MultipartThresholdMegabytes { get; set; } = 16;
}
