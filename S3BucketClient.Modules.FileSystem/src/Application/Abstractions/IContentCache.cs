using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.FileSystem.Domain.Entities;

namespace S3BucketClient.Modules.FileSystem.Application.Abstractions;

/// <summary>
/// The local copies of remote file content, keyed by object key (buckets) or relative path (file servers).
/// Dirty entries hold changes not yet uploaded and are never evicted.
/// </summary>
public interface IContentCache
{
    Task<CachedObject?> GetAsync(string objectKey, CancellationToken cancellationToken);

    /// <summary>The entry for a key, created (without content) when there is none.</summary>
    Task<CachedObject> GetOrCreateEntryAsync(string objectKey, CancellationToken cancellationToken);

    /// <summary>The local file that holds an entry's content.</summary>
    string GetContentPath(CachedObject entry);

    /// <summary>Records the changed state of an entry.</summary>
    Task UpdateAsync(CachedObject entry, CancellationToken cancellationToken);

    Task RemoveAsync(string objectKey, CancellationToken cancellationToken);

    Task RemovePrefixAsync(string prefix, CancellationToken cancellationToken);

    Task RenameAsync(string sourceKey, string destinationKey, CancellationToken cancellationToken);

    Task RenamePrefixAsync(string sourcePrefix, string destinationPrefix, CancellationToken cancellationToken);

    /// <summary>The entries with changes not yet uploaded.</summary>
    Task<IReadOnlyList<CachedObject>> GetDirtyAsync(CancellationToken cancellationToken);

    /// <summary>A new file path inside the cache directory, so a finished download can be moved in place.</summary>
    string CreateTemporaryPath();

    /// <summary>Evicts the least recently used clean entries until the cache fits its size limit.</summary>
    Task TrimAsync(IReadOnlySet<string> pinnedKeys, CancellationToken cancellationToken);

    /// <summary>Removes every clean entry.</summary>
    Task ClearCleanAsync(CancellationToken cancellationToken);
}

/// <summary>Creates the content cache of one endpoint.</summary>
public interface IContentCacheFactory
{
    IContentCache Create(BucketEndpoint endpoint);
}
