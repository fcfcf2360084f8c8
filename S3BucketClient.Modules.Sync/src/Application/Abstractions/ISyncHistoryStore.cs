namespace S3BucketClient.Modules.Sync.Application.Abstractions;

/// <summary>
/// The recent runs of a job.
/// </summary>
public interface ISyncHistoryStore
{
    /// <summary>
    /// Only this job's runs are returned, because each job keeps its own history.
    /// </summary>
    Task<IReadOnlyList<SyncRunRecord>> GetAsync(Guid jobId, CancellationToken cancellationToken);

    Task AddAsync(Guid jobId, SyncRunRecord record, CancellationToken cancellationToken);

    Task ClearAsync(Guid jobId, CancellationToken cancellationToken);
}
