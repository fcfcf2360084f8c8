using S3BucketClient.Modules.FileSystem.Application.DTO;
using S3BucketClient.Modules.FileSystem.Contracts;

namespace S3BucketClient.Modules.FileSystem.Application.Abstractions;

/// <summary>
/// Provider-neutral access to one bucket (S3-compatible or Azure Blob). Keys are full object keys.
/// </summary>
public interface IObjectStorageClient : IDisposable
{
    /// <summary>Whether the client encrypts what it stores.</summary>
    bool IsEncrypted => false;

    /// <summary>Whether a listing prefix may end in the middle of a name.</summary>
    bool SupportsKeyPrefixSearch => true;

    /// <summary>Whether the stored name of a key cannot be read back (encrypted clients only).</summary>
    bool IsUnreadableKey(string key) => false;

    Task<ObjectListing> ListAsync(string? prefix, string? delimiter, string? continuationToken, CancellationToken cancellationToken);

    Task<ObjectInfo?> HeadAsync(string key, CancellationToken cancellationToken);

    Task<ObjectInfo?> DownloadAsync(string key, string destinationPath, CancellationToken cancellationToken);

    Task<ObjectInfo?> DownloadAsync(string key, Stream destination, CancellationToken cancellationToken);

    Task<int> ReadRangeAsync(string key, long offset, Memory<byte> buffer, CancellationToken cancellationToken);

    Task<ObjectInfo> UploadAsync(string key, string sourcePath, CancellationToken cancellationToken);

    Task<ObjectInfo> UploadAsync(string key, Stream content, string? contentType, CancellationToken cancellationToken);

    Task<ObjectInfo> PutEmptyAsync(string key, CancellationToken cancellationToken);

    Task CopyAsync(string sourceKey, string destinationKey, CancellationToken cancellationToken);

    Task DeleteAsync(string key, CancellationToken cancellationToken);

    Task<ObjectAccessControl> GetAccessControlAsync(string key, CancellationToken cancellationToken);

    Task SetAccessControlAsync(string key, ObjectAccessControl accessControl, CancellationToken cancellationToken);

    Task<IReadOnlyDictionary<string, string>> GetMetadataAsync(string key, CancellationToken cancellationToken);

    Task<ObjectInfo> SetMetadataAsync(string key, IReadOnlyDictionary<string, string> metadata, CancellationToken cancellationToken);

    Task<Uri> CreatePresignedUrlAsync(string key, ShareLinkRequest request, DateTimeOffset expiresAt, CancellationToken cancellationToken);

    Task<BucketVersioning> GetVersioningAsync(CancellationToken cancellationToken);

    Task SetVersioningAsync(bool enabled, CancellationToken cancellationToken);

    Task SetNoncurrentVersionExpirationAsync(int? days, CancellationToken cancellationToken);

    Task<ObjectVersionListing> ListVersionsAsync(string? prefix, string? delimiter, VersionPageToken? token, CancellationToken cancellationToken);

    Task<ObjectInfo?> DownloadVersionAsync(string key, string versionId, string destinationPath, CancellationToken cancellationToken);

    Task<ObjectInfo?> DownloadVersionAsync(string key, string versionId, Stream destination, CancellationToken cancellationToken);

    Task<ObjectInfo> RestoreVersionAsync(string key, string versionId, CancellationToken cancellationToken);

    Task DeleteVersionAsync(string key, string versionId, CancellationToken cancellationToken);
}

/// <summary>One page of object versions and delete markers, with the token for the next page.</summary>
public sealed record ObjectVersionListing(
    IReadOnlyList<ObjectVersionInfo> Versions,
    IReadOnlyList<string> CommonPrefixes,
    VersionPageToken? NextToken);

/// <summary>The object the call named does not exist.</summary>
public sealed class ObjectNotFoundException(string key) : Exception($"The object '{key}' was not found.")
{
    public string Key { get; } = key;
}

/// <summary>The provider has no per-object access control.</summary>
public sealed class AccessControlNotSupportedException(string message) : NotSupportedException(message);

/// <summary>The provider does not let this client manage versioning.</summary>
public sealed class VersioningNotSupportedException(string message) : NotSupportedException(message);
