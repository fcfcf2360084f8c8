using S3BucketClient.Modules.Sync.Domain.ValueObjects;

namespace S3BucketClient.Modules.Sync.Application.Services;

/// <summary>
/// Content comparison for a path present on both sides.
/// </summary>
public interface IContentComparer
{
    /// <returns>
    /// whether the two sides' content matches; <c>null</c> when it cannot be determined.
    /// </returns>
    Task<bool?> AreIdenticalAsync(string path, TreeEntry local, TreeEntry remote, CancellationToken cancellationToken);
}
