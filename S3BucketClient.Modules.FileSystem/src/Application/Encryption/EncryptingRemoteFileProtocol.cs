using S3BucketClient.Modules.FileSystem.Application.Abstractions;
using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Shared.Cryptography;

namespace S3BucketClient.Modules.FileSystem.Application.Encryption;

/// <summary>
/// Wraps a file server protocol so everything stored is rclone crypt content under rclone crypt names, while
/// callers keep using plain paths. Listings and downloads decrypt, uploads encrypt; paths whose names do
/// not decrypt refuse any change. Owns the inner protocol and the session.
/// </summary>
public sealed class EncryptingRemoteFileProtocol : IRemoteFileProtocol
{
    private readonly IRemoteFileProtocol _inner;
    private readonly EncryptionSession _session;
    private readonly CryptPathMapper _mapper;

    public EncryptingRemoteFileProtocol(IRemoteFileProtocol inner, EncryptionSession session)
    {
        _inner = inner;
        _session = session;
        _mapper = new CryptPathMapper(session.Names);
    }

    public string Description => _inner.Description;

    public bool IsEncrypted => true;

    public bool IsUnreadablePath(string path) => _mapper.IsUnreadable(Relative(path));

    public async Task<IReadOnlyList<RemoteItem>> ListAsync(string path, CancellationToken cancellationToken)
    {
        var relative = Relative(path);
        var encryptedDirectory = relative.Length == 0 ? "" : _mapper.EncryptDirectory(relative);
        var items = await _inner.ListAsync(Absolute(encryptedDirectory), cancellationToken);
        var result = new List<RemoteItem>(items.Count);
        foreach (var item in items)
        {
            var stored = (encryptedDirectory.Length == 0 ? "" : encryptedDirectory + "/") + item.Name + (item.IsDirectory ? "/" : "");
            var plain = _mapper.Decrypt(stored).PlainPath.TrimEnd('/');
            if (!item.IsDirectory && CryptPathMapper.IsControlFile(plain))
                continue;

            var name = plain[(plain.LastIndexOf('/') + 1)..];
            result.Add(item.IsDirectory ? item with { Name = name } : item with { Name = name, Size = CryptContent.PlainSize(item.Size, out _) });
        }

        return result;
    }

    public async Task<RemoteItem?> StatAsync(string path, CancellationToken cancellationToken)
    {
        var relative = Relative(path);
        if (relative.Length == 0)
            return await _inner.StatAsync(path, cancellationToken);

        var file = await _inner.StatAsync(Absolute(_mapper.EncryptFile(relative)), cancellationToken);
        if (file is { IsDirectory: false })
            return file with { Name = NameOf(relative), Size = CryptContent.PlainSize(file.Size, out _) };

        var directory = await _inner.StatAsync(Absolute(_mapper.EncryptDirectory(relative)), cancellationToken);
        return directory is { IsDirectory: true } ? directory with { Name = NameOf(relative) } : null;
    }

    public Task<int> ReadRangeAsync(string path, long offset, Memory<byte> buffer, CancellationToken cancellationToken)
    {
        var stored = EncryptFile(path);
        return CryptContent.ReadRangeAsync(
            _session,
            (cipherOffset, cipherBuffer, token) => _inner.ReadRangeAsync(stored, cipherOffset, cipherBuffer, token),
            path,
            offset,
            buffer,
            cancellationToken);
    }

    public async Task<RemoteItem> DownloadAsync(string path, string localPath, CancellationToken cancellationToken)
    {
        var temporary = localPath + ".crypt";
        try
        {
            var item = await _inner.DownloadAsync(EncryptFile(path), temporary, cancellationToken);
            var plainLength = await CryptContent.DecryptFileAsync(_session, temporary, localPath, path, cancellationToken);
            return item with { Name = NameOf(Relative(path)), Size = plainLength };
        }
        finally
        {
            File.Delete(temporary);
        }
    }

    public Task<RemoteItem> UploadAsync(string localPath, string path, CancellationToken cancellationToken)
        => UploadAsync(() => CryptContent.OpenSource(localPath), path, cancellationToken);

    public async Task<RemoteItem> UploadAsync(Func<Stream> openSource, string path, CancellationToken cancellationToken)
    {
        RequireWritable(path);
        long plainLength = 0;
        // Each attempt opens the source again and draws a new nonce.
        Stream OpenEncrypted()
        {
            var source = openSource();
            plainLength = source.Length;
            return CryptContent.Encrypt(_session, source, plainLength, RcloneContentCipher.NewNonce());
        }

        var item = await _inner.UploadAsync(OpenEncrypted, EncryptFile(path), cancellationToken);
        return item with { Name = NameOf(Relative(path)), Size = plainLength };
    }

    public Task CreateDirectoryAsync(string path, CancellationToken cancellationToken)
    {
        RequireWritable(path);
        return _inner.CreateDirectoryAsync(EncryptDirectory(path), cancellationToken);
    }

    public Task DeleteDirectoryAsync(string path, CancellationToken cancellationToken)
    {
        RequireWritable(path);
        return _inner.DeleteDirectoryAsync(EncryptDirectory(path), cancellationToken);
    }

    public Task DeleteFileAsync(string path, CancellationToken cancellationToken)
    {
        RequireWritable(path);
        return _inner.DeleteFileAsync(EncryptFile(path), cancellationToken);
    }

    public async Task RenameAsync(string sourcePath, string destinationPath, bool replaceExisting, CancellationToken cancellationToken)
    {
        RequireWritable(sourcePath);
        RequireWritable(destinationPath);
        // A directory is renamed under its directory name, a file under its file name.
        var source = await StatAsync(sourcePath, cancellationToken);
        var directory = source?.IsDirectory == true;
        await _inner.RenameAsync(
            directory ? EncryptDirectory(sourcePath) : EncryptFile(sourcePath),
            directory ? EncryptDirectory(destinationPath) : EncryptFile(destinationPath),
            replaceExisting,
            cancellationToken);
    }

    public Task<IReadOnlyDictionary<string, string>?> GetPropertiesAsync(string path, CancellationToken cancellationToken)
        => _inner.GetPropertiesAsync(EncryptFile(path), cancellationToken);

    /// <summary>Checks the password against what the server holds; an empty folder gets the control file only when <paramref name="createControlFile"/> is set.</summary>
    public Task<EncryptionCheck> VerifyAsync(bool createControlFile, CancellationToken cancellationToken)
        => EncryptionVerifier.CheckAsync(_session, new ProbeTarget(_inner), createControlFile, cancellationToken);

    public async ValueTask DisposeAsync()
    {
        await _inner.DisposeAsync();
        _session.Dispose();
    }

    private string EncryptFile(string path)
    {
        var relative = Relative(path);
        return relative.Length == 0 ? "/" : Absolute(_mapper.EncryptFile(relative));
    }

    private string EncryptDirectory(string path) => Absolute(_mapper.EncryptDirectory(Relative(path)));

    private void RequireWritable(string path)
    {
        if (IsUnreadablePath(path))
            throw FileSystemException.Unreadable(path);
    }

    private static string Relative(string path) => path.Replace('\\', '/').Trim('/');

    private static string Absolute(string relative) => "/" + relative;

    private static string NameOf(string relative) => relative[(relative.LastIndexOf('/') + 1)..];

    /// <summary>Raw access to the root of the server for the verification probe: names and content pass through as stored.</summary>
    private sealed class ProbeTarget(IRemoteFileProtocol inner) : ICryptProbeTarget
    {
        public async Task<IReadOnlyList<CryptProbeEntry>> ListRootAsync(CancellationToken cancellationToken)
            => (await inner.ListAsync("/", cancellationToken)).Select(item => new CryptProbeEntry(item.Name, item.IsDirectory, item.Size)).ToList();

        public async Task<byte[]> ReadAllAsync(string rawName, CancellationToken cancellationToken)
        {
            var item = await inner.StatAsync("/" + rawName, cancellationToken);
            // A missing entry gives null, one too large to be a control file an empty array.
            if (item is null || item.IsDirectory)
                return null!;
            if (item.Size > 1024 * 1024)
                return [];

            var buffer = new byte[item.Size];
            var total = 0;
            while (total < buffer.Length)
            {
                var read = await inner.ReadRangeAsync("/" + rawName, total, buffer.AsMemory(total), cancellationToken);
                if (read <= 0)
                    break;
                total += read;
            }

            return buffer[..total];
        }

        public async Task<byte[]> ReadStartAsync(string rawName, int length, CancellationToken cancellationToken)
        {
            var buffer = new byte[length];
            var read = await inner.ReadRangeAsync("/" + rawName, 0, buffer, cancellationToken);
            return buffer[..read];
        }

        public async Task WriteAsync(string rawName, byte[] content, CancellationToken cancellationToken)
            => await inner.UploadAsync(() => new MemoryStream(content, writable: false), "/" + rawName, cancellationToken);
    }
}
