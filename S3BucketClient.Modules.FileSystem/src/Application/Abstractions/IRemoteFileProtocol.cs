namespace S3BucketClient.Modules.FileSystem.Application.Abstractions;

/// <summary>
/// One file server session (SFTP, FTP, WebDAV). Paths are relative to the connection's root and start
/// with a slash.
/// </summary>
public interface IRemoteFileProtocol : IAsyncDisposable
{
    /// <summary>The server, for logs and messages.</summary>
    string Description { get; }

    /// <summary>Whether the protocol encrypts what it stores.</summary>
    bool IsEncrypted => false;

    /// <summary>Whether the stored name of a path cannot be read back (encrypted protocols only).</summary>
    bool IsUnreadablePath(string path) => false;

    Task<IReadOnlyList<RemoteItem>> ListAsync(string path, CancellationToken cancellationToken);

    Task<RemoteItem?> StatAsync(string path, CancellationToken cancellationToken);

    Task<int> ReadRangeAsync(string path, long offset, Memory<byte> buffer, CancellationToken cancellationToken);

    Task<RemoteItem> DownloadAsync(string path, string localPath, CancellationToken cancellationToken);

    Task<RemoteItem> UploadAsync(string localPath, string path, CancellationToken cancellationToken);

    Task<RemoteItem> UploadAsync(Func<Stream> openSource, string path, CancellationToken cancellationToken);

    Task CreateDirectoryAsync(string path, CancellationToken cancellationToken);

    Task DeleteDirectoryAsync(string path, CancellationToken cancellationToken);

    Task DeleteFileAsync(string path, CancellationToken cancellationToken);

    Task RenameAsync(string sourcePath, string destinationPath, bool replaceExisting, CancellationToken cancellationToken);

    /// <summary>Server-side properties of a path, or null when the protocol has none to show.</summary>
    Task<IReadOnlyDictionary<string, string>?> GetPropertiesAsync(string path, CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyDictionary<string, string>?>(null);
}

/// <summary>An entry on a file server. <see cref="VersionToken"/> changes whenever the content does, or is null when unknown.</summary>
public sealed record RemoteItem(string Name, bool IsDirectory, long Size, DateTimeOffset LastModified, string? VersionToken)
{
    /// <summary>A version token from size and modification time, for servers without ETags.</summary>
    public static string SizeAndTime(long size, DateTimeOffset modified)
        => $"{size.ToString(System.Globalization.CultureInfo.InvariantCulture)}-{modified.ToUnixTimeMilliseconds().ToString(System.Globalization.CultureInfo.InvariantCulture)}";
}
