/*
 * Stores the conflicts still awaiting a decision, grouped by job ID, where a single record is
 * removed by its path.
 */
using S3BucketClient.Modules.Sync.Domain.ValueObjects;

namespace S3BucketClient.Modules.Sync.Application.Abstractions;

/// <summary>
/// Conflicts awaiting a decision, per job.
/// </summary>
public interface IConflictStore
{
    Task<IReadOnlyList<ConflictRecord>> GetAsync(Guid jobId, CancellationToken cancellationToken);

    Task<bool> AddAsync(Guid jobId, ConflictRecord record, CancellationToken cancellationToken);

    Task RemoveAsync(Guid jobId, string path, CancellationToken cancellationToken);

    /// <summary>
    /// Drops all of the job's conflicts at once, not just one path.
    /// </summary>
    Task ClearAsync(Guid jobId, CancellationToken cancellationToken);
}
