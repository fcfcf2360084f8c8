using S3BucketClient.Modules.Sync.Domain.Entities;

namespace S3BucketClient.Modules.Sync.Application.Services;

/// <summary>What the jobs list and the current-job view show — nothing is persisted.</summary>
public sealed record SyncJobSummary(
    SyncJob Job,
    SyncJobStatus Status,
    string? Detail,
    DateTimeOffset? NextRunUtc,
    int ConflictCount,
    SyncRunHandle? Run);
