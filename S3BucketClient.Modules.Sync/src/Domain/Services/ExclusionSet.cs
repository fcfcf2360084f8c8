namespace S3BucketClient.Modules.Sync.Domain.Services;

/// <summary>A built-in, named group of exclusion patterns.</summary>
public sealed record ExclusionSet(string Id, IReadOnlyList<string> Patterns);
