using S3BucketClient.Modules.Mounting.Domain.Entities;

namespace S3BucketClient.Modules.Mounting.Domain.Repositories;

/// <summary>
/// Stores the configured automatic mounts; the whole list is read and replaced at once.
/// </summary>
public interface IAutoMountRepository
{
    /// <summary>
    /// Reads every configured automatic mount, in display order.
    /// </summary>
    Task<IReadOnlyList<AutoMount>> GetAllAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Replaces the stored automatic mounts with <paramref name="autoMounts"/>.
    /// </summary>
    Task SaveAllAsync(IReadOnlyList<AutoMount> autoMounts, CancellationToken cancellationToken);
}
