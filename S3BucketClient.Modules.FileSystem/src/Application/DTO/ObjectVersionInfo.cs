namespace S3BucketClient.Modules.FileSystem.Application.DTO;

/// <summary>
/// Describes one version or delete marker of an object, identified by
/// <see cref="Key"/> and <see cref="VersionId"/>.
/// </summary>
public sealed record ObjectVersionInfo(
    string Key,
    string VersionId,
    bool IsLatest,
    bool IsDeleteMarker,
    long Size,
    System.DateTimeOffset LastModified,
    string ETag);
