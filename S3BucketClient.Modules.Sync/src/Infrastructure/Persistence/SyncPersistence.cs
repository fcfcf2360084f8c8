/*
 * Defines three root wrapper types, each holding one list of sync jobs, run records or conflict
 * records, so a new instance starts with an empty list rather than null.
 */
using System.Collections.Generic;
using System.Text.Json;
using S3BucketClient.Modules.Sync.Application.Abstractions;
using S3BucketClient.Modules.Sync.Domain.Entities;

namespace S3BucketClient.Modules.Sync.Infrastructure.Persistence;

public sealed class SyncJobsFile
{
    public List<SyncJob> Jobs { get; set; } = [];
}

public sealed class SyncHistoryFile
{
    public List<SyncRunRecord> Runs { get; set; } = [];
}

public sealed class SyncConflictsFile
{
    public List<ConflictRecord> Conflicts { get; set; } = [];
}
