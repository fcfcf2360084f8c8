namespace S3BucketClient.Modules.FileSystem.Application.DTO;

/// <summary>
/// One page of a list call, with the token for the next page.
/// </summary>
public sealed record ObjectListing(
    System.Collections.Generic.IReadOnlyList<ObjectInfo> Objects,
    System.Collections.Generic.IReadOnlyList<string> CommonPrefixes,
    string? NextContinuationToken);
