/*
 * Persists sync job definitions as one whole list: all of them are read together and saved
 * together.
 */
using S3BucketClient.Modules.Sync.Domain.Entities;

namespace S3BucketClient.Modules.Sync.Application.Abstractions;

/// <summary>
/// Persisted job definitions.
/// </summary>
public interface ISyncJobRepository
{
    Task<IReadOnlyList<SyncJob>> GetAllAsync(CancellationToken cancellationToken);

    Task SaveAllAsync(IReadOnlyList<SyncJob> jobs, CancellationToken cancellationToken);
}
