/*
 * Implements the remote file protocol over SFTP. Every operation maps a path relative to a
 * resolved root onto an absolute host path, runs on a pooled SftpClient session and turns SSH.NET
 * not-found and permission errors into FileSystemException. Instances come from ConnectAsync,
 * which opens the first session, resolves the root against that session's working directory, hands
 * the session to the pool and checks that the root is a directory. Later sessions come from
 * CreateClientAsync, which checks the host key through the trust store and prompt and then
 * authenticates with a password or a private key. The pool uses IsConnectionFailure to decide
 * which errors count as broken connections.
 */
using System.Globalization;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.FileSystem.Application.Abstractions;
using S3BucketClient.Modules.FileSystem.Contracts;

namespace S3BucketClient.Modules.FileSystem.Infrastructure.Remote.Sftp;

/// <summary>
/// <see cref="IRemoteFileProtocol"/> über SFTP. Ein einzelner <see cref="SftpClient"/> ist
/// nicht thread-sicher, deshalb hält <see cref="RemoteConnectionPool{T}"/> bis
/// zu <see cref="PoolSize"/> separate Sitzungen vor.
/// </summary>
public sealed class SftpFileProtocol : IRemoteFileProtocol
{
    /// <summary>
    /// Anzahl paralleler SFTP-Sitzungen.
    /// </summary>
    public const int PoolSize = 4;
    /// <summary>
    /// Serves twice: as the SSH connect timeout, and, plus five seconds, as the outer cancellation
    /// bound in CreateClientAsync.
    /// </summary>
    internal static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(15);
    internal static readonly TimeSpan KeepAliveInterval = TimeSpan.FromSeconds(30);

    private readonly SftpOptions _options;
    private readonly IServerTrustStore _trustStore;
    private readonly IServerTrustPrompt _trustPrompt;
    /// <summary>
    /// Owns every session. DisposeAsync releases them through the disposer lambda given in the
    /// constructor.
    /// </summary>
    private readonly RemoteConnectionPool<SftpClient> _pool;
    /// <summary>
    /// Host-Verzeichnis, unter dem alle Remote-Pfade aufgelöst werden - immer
    /// absolut (POSIX). Ein relativer Wurzelpfad wird beim Verbindungsaufbau
    /// gegen das Homeverzeichnis aufgelöst.
    /// </summary>
    private string _root = "/";

    /// <summary>
    /// Private, so instances are built inside the class; ConnectAsync is the caller, which sets
    /// _root before returning the object.
    /// </summary>
    private SftpFileProtocol(
        SftpOptions options,
        IServerTrustStore trustStore,
        IServerTrustPrompt trustPrompt,
        ILogger logger)
    {
        _options = options;
        _trustStore = trustStore;
        _trustPrompt = trustPrompt;
        // Also used as the pool's name. It holds only user name, host and port, never the
        // password.
        Description = $"sftp://{options.UserName}@{options.Host}:{options.Port}";
        // Arguments in order: session factory, liveness check (IsConnected), disposer, and
        // classifier for exceptions that mark a connection as broken.
        _pool = new RemoteConnectionPool<SftpClient>(
            Description,
            PoolSize,
            CreateClientAsync,
            sftp => sftp.IsConnected,
            sftp =>
            {
                sftp.Dispose();
                return ValueTask.CompletedTask;
            },
            IsConnectionFailure,
            logger);
    }

    public string Description { get; }

    public string Root => _root;

    /// <summary>
    /// Baut die erste Sitzung auf und löst den Wurzelverzeichnispfad auf
    /// (relativ zum Server-Home). Zur Verbindungsaufbauzeit wird geprüft, dass
    /// der Wurzelpfad existiert und ein Verzeichnis ist.
    /// </summary>
    public static async Task<SftpFileProtocol> ConnectAsync(
        SftpOptions options,
        IServerTrustStore trustStore,
        IServerTrustPrompt trustPrompt,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        var protocol = new SftpFileProtocol(options, trustStore, trustPrompt, logger);
        try
        {
            var client = await protocol.CreateClientAsync(cancellationToken);
            // Must run before any path is mapped, because Remote builds every host path from
            // _root. WorkingDirectory is the server directory this session starts in.
            protocol._root = ResolveRoot(options.RootPath, client.WorkingDirectory);
            // Hands the already connected client to the pool, so the directory check below can run
            // on it.
            protocol._pool.Seed(client);

            // The "/" argument only feeds error messages. A missing root is reported as NotFound
            // for "/" rather than the host path.
            await protocol.RunAsync("/", async (sftp, token) =>
            {
                var attributes = await sftp.GetAttributesAsync(protocol._root, token);
                if (!attributes.IsDirectory)
                {
                    throw FileSystemException.NotADirectory(protocol._root);
                }

                return true;
            },
                cancellationToken);
            return protocol;
        }
        catch
        {
            // Any failure, including NotADirectory, disposes the pool and the seeded session
            // before the exception is rethrown.
            await protocol.DisposeAsync();
            throw;
        }
    }

    public Task<IReadOnlyList<RemoteItem>> ListAsync(string path, CancellationToken cancellationToken) =>
        RunAsync<IReadOnlyList<RemoteItem>>(path, async (client, token) =>
        {
            var items = new List<RemoteItem>();
            await foreach (var entry in client.ListDirectoryAsync(Remote(path), token))
            {
                // The listing can contain these two entries. They are dropped so callers see only
                // real children.
                if (entry.Name is "." or "..")
                {
                    continue;
                }

                // Symlinks, die auf ein Verzeichnis zeigen, werden als Verzeichnis geführt.
                var isDirectory = entry.IsDirectory || entry.IsSymbolicLink && await IsDirectoryLinkAsync(client, entry.FullName, token);
                items.Add(ToItem(entry.Name, isDirectory, entry.Attributes));
            }

            return items;
        },
            cancellationToken);

    /// <summary>
    /// Only NotFound becomes null. AccessDenied and connection errors still propagate.
    /// </summary>
    public async Task<RemoteItem?> StatAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            return await RunAsync(
                path,
                async (client, token) =>
                {
                    var attributes = await client.GetAttributesAsync(Remote(path), token);
                    // NameOf takes the last segment, e.g. "a/b/" gives "b". For the root path "/"
                    // it gives "".
                    return ToItem(NameOf(path), attributes.IsDirectory, attributes);
                },
                cancellationToken);
        }
        catch (FileSystemException exception) when (exception.Error == FileSystemError.NotFound)
        {
            return null;
        }
    }

    public Task<int> ReadRangeAsync(string path, long offset, Memory<byte> buffer, CancellationToken cancellationToken) =>
        RunAsync(path, async (client, token) =>
        {
            await using var stream = await client.OpenAsync(Remote(path), FileMode.Open, FileAccess.Read, token);
            // An offset at or past the end returns 0 without seeking, so reading past the end is
            // not an error.
            if (offset >= stream.Length)
            {
                return 0;
            }

            stream.Seek(offset, SeekOrigin.Begin);
            var total = 0;
            // A single ReadAsync may return fewer bytes than asked, so the loop keeps reading
            // until the buffer is full or the stream ends. Example: a 150-byte file, offset 100
            // and a 100-byte buffer return 50.
            while (total < buffer.Length)
            {
                var read = await stream.ReadAsync(buffer.Slice(total), token);
                if (read == 0)
                {
                    break;
                }

                total += read;
            }

            return total;
        },
            cancellationToken);

    public Task<RemoteItem> DownloadAsync(string path, string localPath, CancellationToken cancellationToken) =>
        RunAsync(path, async (client, token) =>
        {
            // Attributes are read before the transfer, so the returned size and time are those
            // seen at that moment. The item is always reported as a file.
            var attributes = await client.GetAttributesAsync(Remote(path), token);
            // FileMode.Create truncates an existing local file.
            await using var target = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true);
            await client.DownloadFileAsync(Remote(path), target, token);
            return ToItem(NameOf(path), false, attributes);
        },
            cancellationToken);

    public Task<RemoteItem> UploadAsync(string localPath, string path, CancellationToken cancellationToken) =>
        UploadAsync(
            () => new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 64 * 1024, useAsync: true),
            path,
            cancellationToken);

    public Task<RemoteItem> UploadAsync(Func<Stream> openSource, string path, CancellationToken cancellationToken) =>
        RunAsync(path, async (client, token) =>
        {
            // The source is disposed before the stat call below, so its handle is closed when the
            // result is built.
            await using (var source = openSource())
            {
                // canOverride: true replaces an existing remote file.
                await client.UploadFileAsync(source, Remote(path), canOverride: true, cancellationToken: token);
            }

            // Stats the file again after the upload, so the result carries the server's size and
            // time.
            var attributes = await client.GetAttributesAsync(Remote(path), token);
            return ToItem(NameOf(path), false, attributes);
        },
            cancellationToken);

    public Task CreateDirectoryAsync(string path, CancellationToken cancellationToken) =>
        RunAsync(path, async (client, token) =>
        {
            try
            {
                await client.CreateDirectoryAsync(Remote(path), token);
            }
            catch (SftpException exception) when (exception.StatusCode == StatusCode.Failure)
            {
                if (await ExistsAsync(client, Remote(path), token))
                {
                    throw FileSystemException.AlreadyExists(path);
                }

                throw;
            }

            return true;
        },
            cancellationToken);

    public Task DeleteDirectoryAsync(string path, CancellationToken cancellationToken) =>
        RunAsync(path, async (client, token) =>
        {
            try
            {
                await client.DeleteDirectoryAsync(Remote(path), token);
            }
            catch (SftpException exception) when (exception.StatusCode == StatusCode.Failure)
            {
                // Every generic Failure on directory removal is reported as DirectoryNotEmpty.
                throw new FileSystemException(FileSystemError.DirectoryNotEmpty, string.Format(Resources.Strings.NotEmpty, path), exception);
            }

            return true;
        },
            cancellationToken);

    public Task DeleteFileAsync(string path, CancellationToken cancellationToken) =>
        RunAsync(path, async (client, token) =>
        {
            await client.DeleteFileAsync(Remote(path), token);
            return true;
        },
            cancellationToken);

    /// <summary>
    /// sourcePath is the path named in error messages, even when the error concerns the
    /// destination.
    /// </summary>
    public Task RenameAsync(string sourcePath, string destinationPath, bool replaceExisting, CancellationToken cancellationToken) =>
        RunAsync(
            sourcePath,
            async (client, token) =>
            {
                // Stops early if cancellation is already requested, before any server round trip.
                token.ThrowIfCancellationRequested();
                var source = Remote(sourcePath);
                var destination = Remote(destinationPath);

                // Ohne replaceExisting darf ein vorhandenes Ziel nicht ersetzt werden.
                if (!replaceExisting && await ExistsAsync(client, destination, token))
                {
                    throw FileSystemException.AlreadyExists(destinationPath);
                }

                // The third argument selects SSH.NET's POSIX rename, which replaces an existing
                // destination. So replaceExisting = true overwrites, and the check above guards
                // the false case.
                void Rename() => client.RenameFile(source, destination, true);
                // RenameFile is synchronous, so it runs on the thread pool. The token only
                // prevents the start; a rename already running is not interrupted.
                await Task.Run(Rename, token);
                return true;
            },
            cancellationToken);

    public Task<IReadOnlyDictionary<string, string>> GetPropertiesAsync(string path, CancellationToken cancellationToken) =>
        RunAsync(path, async (client, token) =>
        {
            var attributes = await client.GetAttributesAsync(Remote(path), token);
            // Keys are localized resource strings. The time is formatted as year-month-day and
            // 24-hour time with a literal UTC suffix, independent of the current culture.
            return (IReadOnlyDictionary<string, string>)new Dictionary<string, string>(StringComparer.Ordinal)
            {
                [Resources.Strings.PropertyPermissions] = Permissions(attributes),
                [Resources.Strings.PropertyOwner] = attributes.UserId.ToString(CultureInfo.InvariantCulture),
                [Resources.Strings.PropertyGroup] = attributes.GroupId.ToString(CultureInfo.InvariantCulture),
                [Resources.Strings.PropertyModified] = new DateTimeOffset(attributes.LastWriteTimeUtc, TimeSpan.Zero)
                    .ToString("yyyy-MM-dd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture),
            };
        },
            cancellationToken);

    public ValueTask DisposeAsync() => _pool.DisposeAsync();

    /// <summary>
    /// Löst einen (relativen, am Host-Home verankerten) Wurzelverzeichnispfad zu einem
    /// absoluten POSIX-Pfad auf. Absolute Pfade werden direkt übernommen.
    /// </summary>
    internal static string ResolveRoot(string? rootPath, string? homeDirectory)
    {
        // Only the normalized form matters from here on: a leading slash means absolute, anything
        // else is taken as relative to the home directory.
        var normalized = FileServers.NormalizeRootPath(rootPath);

        if (normalized.StartsWith('/'))
        {
            return normalized;
        }

        // Trailing slashes are cut from home. Examples: home "/home/u/" and root "data" give
        // "/home/u/data". Home "/" trims to "", so "data" gives "/data" and an empty root gives
        // "/".
        var home = string.IsNullOrEmpty(homeDirectory) ? "/" : homeDirectory.TrimEnd('/');
        if (normalized.Length == 0)
        {
            return home.Length == 0 ? "/" : home;
        }

        return (home.Length == 0 ? "" : home) + "/" + normalized;
    }

    /// <summary>
    /// Unix-ähnliche Darstellung der Zugriffsrechte wie <c>drwxr-xr-x (755)</c>.
    /// </summary>
    internal static string Permissions(SftpFileAttributes attributes)
    {
        // Order is owner, group, others, each as read, write, execute, so i % 3 picks the matching
        // letter from "rwx".
        var bits = new[]
        {
            attributes.OwnerCanRead, attributes.OwnerCanWrite, attributes.OwnerCanExecute,
            attributes.GroupCanRead, attributes.GroupCanWrite, attributes.GroupCanExecute,
            attributes.OthersCanRead, attributes.OthersCanWrite, attributes.OthersCanExecute,
        };
        var chars = new char[9];
        var octal = 0;
        for (var i = 0; i < bits.Length; i++)
        {
            chars[i] = bits[i] ? "rwx"[i % 3] : '-';
            // Each bit shifts in one binary digit. rwxr-xr-x gives binary 111101101, which is 493,
            // or octal 755. PadLeft keeps three digits, so "r-- for others only" shows as 004.
            // Special bits such as setuid are not included.
            octal = (octal << 1) | (bits[i] ? 1 : 0);
        }

        // Only directories get a type letter; every other entry, symlinks included, shows '-'.
        var directoryFlag = attributes.IsDirectory ? 'd' : '-';
        return $"{directoryFlag}{new string(chars)} ({Convert.ToString(octal, 8).PadLeft(3, '0')})";
    }

    /// <summary>
    /// Absoluter Host-Pfad für einen relativen Pfad unterhalb des aufgelösten
    /// Wurzelverzeichnisses.
    /// </summary>
    private string Remote(string path)
    {
        // Slashes on both ends are ignored, and an empty result is the root itself. Example: root
        // "/home/u" and path "/docs/x/" give "/home/u/docs/x". Root "/" and "docs" give "/docs".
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
        var slash = trimmed.LastIndexOf('/');
        return trimmed[(slash + 1) ..];
    }

    private static RemoteItem ToItem(string name, bool isDirectory, SftpFileAttributes attributes)
    {
        // SpecifyKind marks the value as UTC, so the DateTimeOffset gets a zero offset instead of
        // the local one.
        var modified = new DateTimeOffset(DateTime.SpecifyKind(attributes.LastWriteTimeUtc, DateTimeKind.Utc));
        // Directories always report size 0 and no size-and-time value; files carry both.
        return new RemoteItem(
            name,
            isDirectory,
            isDirectory ? 0 : attributes.Size,
            modified,
            isDirectory ? null : RemoteItem.SizeAndTime(attributes.Size, modified));
    }

    private static async Task<bool> IsDirectoryLinkAsync(SftpClient client, string path, CancellationToken cancellationToken)
    {
        try
        {
            // Versuch, den Link als Verzeichnis zu listen - Erfolg ⇒ Link zeigt auf ein Verzeichnis.
            await using var enumerator = client.ListDirectoryAsync(path, cancellationToken).GetAsyncEnumerator(cancellationToken);
            // One MoveNextAsync is enough to open the link as a directory. An empty target
            // directory therefore still counts as a directory.
            await enumerator.MoveNextAsync();
            return true;
        }
        catch (Exception exception) when (exception is SftpPathNotFoundException or SftpPermissionDeniedException or SftpException)
        {
            return false;
        }
    }

    private static async Task<bool> ExistsAsync(SftpClient client, string path, CancellationToken cancellationToken)
    {
        try
        {
            // Any SftpException counts as "does not exist". In CreateDirectoryAsync that leads to
            // the original Failure being rethrown.
            return await client.ExistsAsync(path, cancellationToken);
        }
        catch (SftpException)
        {
            return false;
        }
    }

    private async Task<T> RunAsync<T>(
        string path,
        Func<SftpClient, CancellationToken, Task<T>> operation,
        CancellationToken cancellationToken)
    {
        try
        {
            // Only the four cases below are translated, with the caller's relative path in the
            // message. Every other exception, connection errors included, passes through
            // unchanged.
            return await _pool.RunAsync(operation, cancellationToken);
        }
        catch (SftpPathNotFoundException exception)
        {
            throw new FileSystemException(FileSystemError.NotFound, string.Format(Resources.Strings.ServerPathNotFound, path), exception);
        }
        catch (SftpPermissionDeniedException exception)
        {
            throw new FileSystemException(FileSystemError.AccessDenied, string.Format(Resources.Strings.ServerAccessDenied, path, exception.Message), exception);
        }
        catch (SftpException exception) when (exception.StatusCode == StatusCode.NoSuchFile)
        {
            throw new FileSystemException(FileSystemError.NotFound, string.Format(Resources.Strings.ServerPathNotFound, path), exception);
        }
        catch (SftpException exception) when (exception.StatusCode == StatusCode.PermissionDenied)
        {
            throw new FileSystemException(FileSystemError.AccessDenied, string.Format(Resources.Strings.ServerAccessDenied, path, exception.Message), exception);
        }
    }

    /// <summary>
    /// Aufbau einer Sitzung: Host-Key-Prüfung per Fingerabdruck (mit
    /// Nachfrage für unbekannte oder geänderte Server), dann Authentifizierung -
    /// Passwort und Tastatur-interaktiv im Passwortmodus - oder per Private-Key-Datei.
    /// </summary>
    private Task<SftpClient> CreateClientAsync(CancellationToken cancellationToken) =>
        ServerTrust.ConnectAsync(_trustStore, _trustPrompt, async (session, token) =>
        {
            // Authentication methods are built anew for each session, so the private key file is
            // read on every connect.
            var connectionInfo = new ConnectionInfo(_options.Host, _options.Port, _options.UserName, AuthenticationMethods())
            {
                Timeout = ConnectTimeout,
            };

            var sftp = new SftpClient(connectionInfo)
            {
                KeepAliveInterval = KeepAliveInterval,
                OperationTimeout = TimeSpan.FromMinutes(2),
            };
            // The connection proceeds only if the trust session accepts this identity. The
            // fingerprint carries a "SHA256:" prefix, and the key length is left out when the
            // server reports 0.
            sftp.HostKeyReceived += (_, args) => args.CanTrust = session.Evaluate(
                new ServerIdentity(
                    ServerIdentityKind.SshHostKey,
                    _options.Host,
                    _options.Port,
                    args.HostKeyName,
                    "SHA256:" + args.FingerPrintSHA256,
                    null,
                    args.KeyLength > 0 ? $"{args.KeyLength} bit" : null));

            try
            {
                // The extra five seconds over ConnectTimeout bound the whole connect call, and
                // cancellation by the caller still passes through the linked token.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                timeout.CancelAfter(ConnectTimeout + TimeSpan.FromSeconds(5));
                await sftp.ConnectAsync(timeout.Token);
                return sftp;
            }
            catch
            {
                // The client is not yet owned by the pool, so it is disposed here when the connect
                // fails.
                sftp.Dispose();
                throw;
            }
        },
            cancellationToken);

    private AuthenticationMethod[] AuthenticationMethods()
    {
        if (_options.AuthMode == SftpAuthMode.PrivateKey)
        {
            // Both checks fail before any network traffic, with a message naming the missing
            // setting or file.
            var keyPath = _options.PrivateKeyPath ?? throw new InvalidOperationException(Resources.Strings.PrivateKeyPathMissing);
            if (!File.Exists(keyPath))
            {
                throw new FileNotFoundException(string.Format(Resources.Strings.PrivateKeyFileMissing, keyPath), keyPath);
            }

            // An empty or missing passphrase loads the key without one.
            var privateKey = string.IsNullOrEmpty(_options.PrivateKeyPassphrase)
                ? new PrivateKeyFile(keyPath)
                : new PrivateKeyFile(keyPath, _options.PrivateKeyPassphrase);

            return [new PrivateKeyAuthenticationMethod(_options.UserName, privateKey)];
        }

        // A missing password is sent as an empty string.
        var password = _options.Password ?? string.Empty;
        var keyboardInteractive = new KeyboardInteractiveAuthenticationMethod(_options.UserName);
        // Every keyboard-interactive prompt is answered with the same password.
        keyboardInteractive.AuthenticationPrompt += (_, args) =>
        {
            foreach (var prompt in args.Prompts)
            {
                prompt.Response = password;
            }
        };

        // Both methods are offered, password first, for servers that accept only one of them.
        return
        [
            new PasswordAuthenticationMethod(_options.UserName, password),
            keyboardInteractive,
        ];
    }

    /// <summary>
    /// Markiert Ausnahmen als Verbindungsprobleme, nach denen der Pool die Sitzung
    /// verwirft. Authentifizierungs-, Vertrauens- und Pfadfehler gelten als final.
    /// </summary>
    internal static bool IsConnectionFailure(Exception exception) => exception switch
    {
        Renci.SshNet.Common.SshAuthenticationException => false,
        ServerTrustException => false,
        SshConnectionException => true,
        SshOperationTimeoutException => true,
        SocketException => true,
        ObjectDisposedException => true,
        IOException and not FileNotFoundException and not DirectoryNotFoundException => true,
        InvalidOperationException e when e.Message.Contains("not connected", StringComparison.OrdinalIgnoreCase) => true,
        _ => false,
    };
}
