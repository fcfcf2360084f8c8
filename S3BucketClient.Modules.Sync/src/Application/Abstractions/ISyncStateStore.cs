using S3BucketClient.Modules.Sync.Domain.ValueObjects;

namespace S3BucketClient.Modules.Sync.Application.Abstractions;

/// <summary>
/// The synchronisation state of a job.
/// </summary>
public interface ISyncStateStore
{
    /// <summary>
    /// Every recorded path with its state entry.
    /// </summary>
    Task<Dictionary<string, SyncStateEntry>> LoadAsync(Guid jobId, CancellationToken cancellationToken);

    /// <summary>
    /// Adds entries for new paths and replaces those already recorded, all in one call.
    /// </summary>
    Task UpsertAsync(Guid jobId, IReadOnlyCollection<SyncStateEntry> entries, CancellationToken cancellationToken);

    /// <summary>
    /// Drops entries by path and can batch several paths at once.
    /// </summary>
    Task RemoveAsync(Guid jobId, IReadOnlyCollection<string> paths, CancellationToken cancellationToken);

    /// <summary>
    /// Removes every recorded path for the job.
    /// </summary>
    Task ClearAsync(Guid jobId, CancellationToken cancellationToken);
}
