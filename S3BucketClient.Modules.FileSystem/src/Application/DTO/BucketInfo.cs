namespace S3BucketClient.Modules.FileSystem.Application.DTO;

/// <summary>
/// Lightweight bucket descriptor.
/// </summary>
public sealed record BucketInfo(string Name, System.DateTimeOffset? CreatedAt);
