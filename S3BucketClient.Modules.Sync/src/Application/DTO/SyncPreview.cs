/*
 * Pairs a sync job with the plan worked out for it.
 */
using S3BucketClient.Modules.Sync.Domain.Entities;
using S3BucketClient.Modules.Sync.Domain.ValueObjects;

namespace S3BucketClient.Modules.Sync.Application.DTO;

public sealed record SyncPreview(SyncJob Job, SyncPlan Plan);
