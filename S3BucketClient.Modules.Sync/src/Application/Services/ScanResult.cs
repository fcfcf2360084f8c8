using S3BucketClient.Modules.Sync.Domain.ValueObjects;

namespace S3BucketClient.Modules.Sync.Application.Services;

/// <summary>The flattened tree of one synchronization side.</summary>
public sealed record ScanResult(
    Dictionary<string, TreeEntry> Entries,
    int Excluded);
