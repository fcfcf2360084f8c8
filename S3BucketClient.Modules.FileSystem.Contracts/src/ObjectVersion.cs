namespace S3BucketClient.Modules.FileSystem.Contracts;

/// <summary>One version of an object, delete markers included.</summary>
public sealed record ObjectVersion(string Path, string VersionId, bool IsLatest, bool IsDeleteMarker,
    long Size, DateTimeOffset LastModified, string? ETag);
