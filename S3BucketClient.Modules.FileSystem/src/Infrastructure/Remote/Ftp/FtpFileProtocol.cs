using System.Net.Sockets;
using FluentFTP;
using FluentFTP.Exceptions;
using Microsoft.Extensions.Logging;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.FileSystem.Application.Abstractions;
using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Modules.FileSystem.Infrastructure.Remote.Sftp;
using S3BucketClient.Modules.FileSystem.Resources;

namespace S3BucketClient.Modules.FileSystem.Infrastructure.Remote.Ftp;

/// <summary>
/// <see cref="IRemoteFileProtocol"/> over FTP and FTPS (FluentFTP). One FTP control connection runs one
/// command at a time, so <see cref="RemoteConnectionPool{T}"/> keeps up to <see cref="PoolSize"/> of them.
/// FTPS certificates that fail validation go through the server-trust flow.
/// </summary>
public sealed class FtpFileProtocol : IRemoteFileProtocol
{
    public const int PoolSize = 3;
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(15);

    private readonly FtpOptions _options;
    private readonly IServerTrustStore _trustStore;
    private readonly IServerTrustPrompt? _trustPrompt;
    private readonly RemoteConnectionPool<AsyncFtpClient> _pool;
    private string _root = "/";

    private FtpFileProtocol(FtpOptions options, IServerTrustStore trustStore, IServerTrustPrompt? trustPrompt, ILogger logger)
    {
        _options = options;
        _trustStore = trustStore;
        _trustPrompt = trustPrompt;
        var scheme = options.Encryption == FtpEncryption.None ? "ftp" : "ftps";
        Description = $"{scheme}://{(options.IsAnonymous ? "anonymous" : options.UserName)}@{options.Host}:{options.Port}";
        _pool = new RemoteConnectionPool<AsyncFtpClient>(
            Description,
            PoolSize,
            CreateClientAsync,
            ftp => ftp.IsConnected,
            async ftp =>
            {
                try
                {
                    await ftp.Disconnect();
                }
                finally
                {
                    ftp.Dispose();
                }
            },
            IsConnectionFailure,
            logger);
    }

    public string Description { get; }

    /// <summary>Connects, resolves the root folder against the login folder and checks that it is a folder.</summary>
    public static async Task<FtpFileProtocol> ConnectAsync(
        FtpOptions options,
        IServerTrustStore trustStore,
        IServerTrustPrompt? trustPrompt,
        ILogger<FtpFileProtocol> logger,
        CancellationToken cancellationToken)
    {
        var protocol = new FtpFileProtocol(options, trustStore, trustPrompt, logger);
        try
        {
            var client = await protocol.CreateClientAsync(cancellationToken);
            protocol._pool.Seed(client);
            var home = await client.GetWorkingDirectory(cancellationToken);
            protocol._root = SftpFileProtocol.ResolveRoot(options.RootPath, home);
            await protocol.RunAsync("/", async (ftp, token) =>
            {
                if (!await ftp.DirectoryExists(protocol._root, token))
                {
                    throw FileSystemException.NotADirectory(protocol._root);
                }

                return true;
            }, cancellationToken);
            return protocol;
        }
        catch
        {
            await protocol.DisposeAsync();
            throw;
        }
    }

    public Task<IReadOnlyList<RemoteItem>> ListAsync(string path, CancellationToken cancellationToken) =>
        RunAsync<IReadOnlyList<RemoteItem>>(path, async (ftp, token) =>
        {
            var remote = Remote(path);
            if (!await ftp.DirectoryExists(remote, token))
            {
                throw NotFound(path, null);
            }

            var listing = await ftp.GetListing(remote, token);
            return listing.Where(item => item.Name is not ("." or "..")).Select(ToItem).ToList();
        }, cancellationToken);

    public async Task<RemoteItem?> StatAsync(string path, CancellationToken cancellationToken)
    {
        var relative = path.Trim('/');
        if (relative.Length == 0)
        {
            return new RemoteItem("", true, 0, DateTimeOffset.UnixEpoch, null);
        }

        var parent = relative.Contains('/') ? "/" + relative[..relative.LastIndexOf('/')] : "/";
        var name = relative[(relative.LastIndexOf('/') + 1)..];
        try
        {
            var items = await ListAsync(parent, cancellationToken);
            return items.FirstOrDefault(item => item.Name == name);
        }
        catch (FileSystemException exception) when (exception.Error == FileSystemError.NotFound)
        {
            return null;
        }
    }

    public Task<int> ReadRangeAsync(string path, long offset, Memory<byte> buffer, CancellationToken cancellationToken) =>
        RunAsync(path, async (ftp, token) =>
        {
            var remote = Remote(path);
            var size = await ftp.GetFileSize(remote, -1, token);
            if (size < 0)
            {
                throw NotFound(path, null);
            }

            if (offset >= size || buffer.Length == 0)
            {
                return 0;
            }

            var length = (int)Math.Min(buffer.Length, size - offset);
            using var received = new MemoryStream(length);
            if (!await ftp.DownloadStream(received, remote, offset, null, token, offset + length))
            {
                throw new IOException(string.Format(Strings.ServerCommandFailed, "RETR", path));
            }

            var count = (int)Math.Min(length, received.Length);
            received.GetBuffer().AsSpan(0, count).CopyTo(buffer.Span);
            return count;
        }, cancellationToken);

    public Task<RemoteItem> DownloadAsync(string path, string localPath, CancellationToken cancellationToken) =>
        RunAsync(path, async (ftp, token) =>
        {
            var remote = Remote(path);
            if (!await ftp.FileExists(remote, token))
            {
                throw NotFound(path, null);
            }

            await using (var target = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true))
            {
                if (!await ftp.DownloadStream(target, remote, 0, null, token))
                {
                    throw new IOException(string.Format(Strings.ServerCommandFailed, "RETR", path));
                }
            }

            return await StatFileAsync(ftp, path, token);
        }, cancellationToken);

    public Task<RemoteItem> UploadAsync(string localPath, string path, CancellationToken cancellationToken) =>
        UploadAsync(
            () => new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 64 * 1024, useAsync: true),
            path,
            cancellationToken);

    public Task<RemoteItem> UploadAsync(Func<Stream> openSource, string path, CancellationToken cancellationToken) =>
        RunAsync(path, async (ftp, token) =>
        {
            await using (var source = openSource())
            {
                var status = await ftp.UploadStream(source, Remote(path), FtpRemoteExists.Overwrite, false, null, token);
                if (status == FtpStatus.Failed)
                {
                    throw new IOException(string.Format(Strings.ServerCommandFailed, "STOR", path));
                }
            }

            return await StatFileAsync(ftp, path, token);
        }, cancellationToken);

    public Task CreateDirectoryAsync(string path, CancellationToken cancellationToken) =>
        RunAsync(path, async (ftp, token) =>
        {
            var remote = Remote(path);
            if (await ftp.DirectoryExists(remote, token) || await ftp.FileExists(remote, token))
            {
                throw FileSystemException.AlreadyExists(path);
            }

            var reply = await ftp.Execute("MKD " + remote, token);
            if (!reply.Success)
            {
                throw new FtpCommandException(reply);
            }

            return true;
        }, cancellationToken);

    public Task DeleteDirectoryAsync(string path, CancellationToken cancellationToken) =>
        RunAsync(path, async (ftp, token) =>
        {
            var remote = Remote(path);
            if (!await ftp.DirectoryExists(remote, token))
            {
                throw NotFound(path, null);
            }

            // RMD only: FluentFTP's DeleteDirectory would remove the contents as well.
            if ((await ftp.GetListing(remote, token)).Any(item => item.Name is not ("." or "..")))
            {
                throw new FileSystemException(FileSystemError.DirectoryNotEmpty, string.Format(Strings.NotEmpty, path));
            }

            var reply = await ftp.Execute("RMD " + remote, token);
            if (!reply.Success)
            {
                throw new FtpCommandException(reply);
            }

            return true;
        }, cancellationToken);

    public Task DeleteFileAsync(string path, CancellationToken cancellationToken) =>
        RunAsync(path, async (ftp, token) =>
        {
            await ftp.DeleteFile(Remote(path), token);
            return true;
        }, cancellationToken);

    public Task RenameAsync(string sourcePath, string destinationPath, bool replaceExisting, CancellationToken cancellationToken) =>
        RunAsync(sourcePath, async (ftp, token) =>
        {
            var destination = Remote(destinationPath);
            if (await ftp.FileExists(destination, token))
            {
                if (!replaceExisting)
                {
                    throw FileSystemException.AlreadyExists(destinationPath);
                }

                await ftp.DeleteFile(destination, token);
            }
            else if (await ftp.DirectoryExists(destination, token))
            {
                throw FileSystemException.AlreadyExists(destinationPath);
            }

            await ftp.Rename(Remote(sourcePath), destination, token);
            return true;
        }, cancellationToken);

    public ValueTask DisposeAsync() => _pool.DisposeAsync();

    private async Task<RemoteItem> StatFileAsync(AsyncFtpClient ftp, string path, CancellationToken cancellationToken)
    {
        var remote = Remote(path);
        var size = await ftp.GetFileSize(remote, 0, cancellationToken);
        var modified = await ftp.GetModifiedTime(remote, cancellationToken);
        var time = modified == DateTime.MinValue ? DateTimeOffset.UtcNow : new DateTimeOffset(DateTime.SpecifyKind(modified, DateTimeKind.Utc));
        return new RemoteItem(NameOf(path), false, size, time, RemoteItem.SizeAndTime(size, time));
    }

    private static RemoteItem ToItem(FtpListItem item)
    {
        var isDirectory = item.Type == FtpObjectType.Directory
            || item.Type == FtpObjectType.Link && item.LinkObject?.Type == FtpObjectType.Directory;
        var modified = item.Modified == DateTime.MinValue
            ? DateTimeOffset.UnixEpoch
            : new DateTimeOffset(DateTime.SpecifyKind(item.Modified, DateTimeKind.Utc));
        var size = isDirectory ? 0 : Math.Max(0, item.Size);
        return new RemoteItem(item.Name, isDirectory, size, modified, isDirectory ? null : RemoteItem.SizeAndTime(size, modified));
    }

    private string Remote(string path)
    {
        var relative = path.Trim('/');
        if (relative.Length == 0)
        {
            return _root;
        }

        return _root == "/" ? "/" + relative : _root.TrimEnd('/') + "/" + relative;
    }

    private static string NameOf(string path)
    {
        var trimmed = path.TrimEnd('/');
        return trimmed[(trimmed.LastIndexOf('/') + 1)..];
    }

    private static FileSystemException NotFound(string path, Exception? inner)
        => new(FileSystemError.NotFound, string.Format(Strings.ServerPathNotFound, path), inner);

    private async Task<T> RunAsync<T>(string path, Func<AsyncFtpClient, CancellationToken, Task<T>> operation, CancellationToken cancellationToken)
    {
        try
        {
            return await _pool.RunAsync(operation, cancellationToken);
        }
        catch (FtpCommandException exception) when (exception.CompletionCode is "550" or "450")
        {
            throw NotFound(path, exception);
        }
        catch (FtpCommandException exception) when (exception.CompletionCode is "553" or "532" or "530")
        {
            throw new FileSystemException(FileSystemError.AccessDenied, string.Format(Strings.ServerAccessDenied, path, exception.Message), exception);
        }
        catch (FtpCommandException exception) when (exception.CompletionCode is "452" or "552")
        {
            throw new FileSystemException(FileSystemError.IoError, string.Format(Strings.ServerNoSpace, path), exception);
        }
    }

    private Task<AsyncFtpClient> CreateClientAsync(CancellationToken cancellationToken) =>
        ServerTrust.ConnectAsync(_trustStore, _trustPrompt, async (session, token) =>
        {
            var client = _options.IsAnonymous
                ? new AsyncFtpClient(_options.Host, "anonymous", "anonymous@", _options.Port)
                : new AsyncFtpClient(_options.Host, _options.UserName ?? "", _options.Password ?? "", _options.Port);
            client.Config.ConnectTimeout = (int)ConnectTimeout.TotalMilliseconds;
            client.Config.EncryptionMode = _options.Encryption switch
            {
                FtpEncryption.Implicit => FtpEncryptionMode.Implicit,
                FtpEncryption.Explicit => FtpEncryptionMode.Explicit,
                _ => FtpEncryptionMode.None,
            };
            client.Config.DataConnectionType = _options.PassiveMode ? FtpDataConnectionType.AutoPassive : FtpDataConnectionType.AutoActive;
            client.ValidateCertificate += (_, args) =>
                args.Accept = session.EvaluateCertificate(_options.Host, _options.Port, args.Certificate, args.PolicyErrors);

            try
            {
                await client.Connect(token);
                return client;
            }
            catch
            {
                client.Dispose();
                throw;
            }
        }, cancellationToken);

    /// <summary>Connection drops and timeouts warrant a fresh connection; sign-in, trust and command refusals are final.</summary>
    internal static bool IsConnectionFailure(Exception exception) => exception switch
    {
        FtpAuthenticationException => false,
        FtpCommandException => false,
        ServerTrustException => false,
        FileSystemException => false,
        RemoteConnectionLostException => true,
        TimeoutException => true,
        SocketException => true,
        ObjectDisposedException => true,
        IOException and not FileNotFoundException and not DirectoryNotFoundException => true,
        _ => false,
    };
}
