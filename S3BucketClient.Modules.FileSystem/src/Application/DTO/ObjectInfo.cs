namespace S3BucketClient.Modules.FileSystem.Application.DTO;

/// <summary>Lightweight object descriptor.</summary>
public sealed record ObjectInfo(string Key, long Size, System.DateTimeOffset LastModified, string ETag);
