using S3BucketClient.Modules.Sync.Domain.ValueObjects;

namespace S3BucketClient.Modules.Sync.Application.Services;

/// <summary>
/// Read access to one side of a sync run's comparison.
/// </summary>
public interface ISyncSide
{
    /// <summary>
    /// These are the same read members as ILocalFileTree, so a run compares either side through one
    /// shape.
    /// </summary>
    Task<bool> RootExistsAsync(CancellationToken cancellationToken);

    /// <summary>Direct children, metadata only.</summary>
    Task<IReadOnlyList<TreeEntry>> ListAsync(string relativeDirectory, CancellationToken cancellationToken);

    Task<TreeEntry?> StatAsync(string relativePath, CancellationToken cancellationToken);
}
