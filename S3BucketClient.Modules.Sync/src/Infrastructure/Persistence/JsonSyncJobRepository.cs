/*
 * Loads and saves the full list of sync jobs as one JSON file through AtomicJsonFileStore, which
 * gets a new SyncJobsFile as its default value.
 */
using System.Text.Json.Serialization;
using S3BucketClient.Modules.Sync.Application.Abstractions;
using S3BucketClient.Modules.Sync.Domain.Entities;
using S3BucketClient.Shared.Persistence;

namespace S3BucketClient.Modules.Sync.Infrastructure.Persistence;

public sealed class JsonSyncJobRepository : ISyncJobRepository
{
    private readonly AtomicJsonFileStore<SyncJobsFile> _store;

    public JsonSyncJobRepository(string filePath)
    {
        _store = new AtomicJsonFileStore<SyncJobsFile>(filePath, () => new SyncJobsFile());
    }

    public async Task<IReadOnlyList<SyncJob>> GetAllAsync(CancellationToken cancellationToken)
    {
        var file = await _store.ReadAsync(cancellationToken);
        return file.Jobs;
    }

    /// <summary>
    /// Saving replaces the whole stored list with a copy of the given one, so any job left out is
    /// gone from the file.
    /// </summary>
    public Task SaveAllAsync(IReadOnlyList<SyncJob> jobs, CancellationToken cancellationToken) =>
        _store.WriteAsync(new SyncJobsFile { Jobs = jobs.ToList() }, cancellationToken);
}
