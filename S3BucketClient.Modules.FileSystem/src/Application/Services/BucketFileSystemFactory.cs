/*
 * Opens a bucket file system for a catalog connection and picks the concrete kind from the
 * resolved endpoint: a file server, a single bucket, or an account view that opens buckets on
 * demand. Each can be live or a read-only snapshot at a point in time. For endpoints with
 * encryption options, WithPasswordAsync builds an EncryptionSession and passes it to the chosen
 * opener, which wraps storage or protocol in an encrypting layer and checks the password. Every
 * opener lists the root directory before returning, so connection and password failures appear at
 * open time, and it disposes what it built if that fails.
 */
using Evnolix.Licensing;
using Microsoft.Extensions.Logging;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.FileSystem.Application.Abstractions;
using S3BucketClient.Modules.FileSystem.Application.DTO;
using S3BucketClient.Modules.FileSystem.Application.Encryption;
using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Modules.FileSystem.Domain.Services;
using S3BucketClient.Modules.FileSystem.Resources;
using S3BucketClient.Modules.Licensing.Contracts;

namespace S3BucketClient.Modules.FileSystem.Application.Services;

/// <summary>
/// Opens bucket file systems from catalog connections.
/// Encrypted connections prompt for their password until it is accepted or the attempts run out,
/// and open read-only when the license does not allow writing them.
/// </summary>
public sealed class BucketFileSystemFactory : IBucketFileSystemFactory
{
    /// <summary>
    /// Retries after the first attempt. The loop runs for attempts 0 to 3, so with a stored
    /// password the user is prompted at most 3 times, and without one at most 4 times.
    /// </summary>
    private const int PasswordAttempts = 3;

    /// <summary>
    /// Encrypted object storage keeps versions, access control and snapshots, but has no share links
    /// and no editable metadata.
    /// </summary>
    private static FileSystemFeatures EncryptedObjectStorageFeatures =>
        (FileSystemFeatures.ObjectStorage & ~(FileSystemFeatures.ShareLinks | FileSystemFeatures.EditableMetadata))
        | FileSystemFeatures.Encrypted;

    private readonly IBucketConnectionCatalog _connectionCatalog;
    private readonly IObjectStorageClientFactory _storageClientFactory;
    private readonly IContentCacheFactory _contentCacheFactory;
    private readonly IRemoteFileProtocolFactory _remoteProtocolFactory;
    private readonly FileSystemOptions _options;
    private readonly TimeProvider _timeProvider;
    private readonly ILoggerFactory _loggerFactory;
    /// <summary>
    /// When null, CanWriteEncryptedAsync treats encrypted writing as allowed.
    /// </summary>
    private readonly ILicenseEntitlements<LicenseFeatures>? _licenseEntitlements;
    /// <summary>
    /// When null, only a password stored in the connection's encryption options can be used.
    /// </summary>
    private readonly IEncryptionPasswordPrompt? _passwordPrompt;

    public BucketFileSystemFactory(IBucketConnectionCatalog connectionCatalog, IObjectStorageClientFactory storageClientFactory, IContentCacheFactory contentCacheFactory, IRemoteFileProtocolFactory remoteProtocolFactory, FileSystemOptions options, TimeProvider timeProvider, ILoggerFactory loggerFactory, ILicenseEntitlements<LicenseFeatures>? licenseEntitlements = null, IEncryptionPasswordPrompt? passwordPrompt = null)
    {
        _connectionCatalog = connectionCatalog;
        _storageClientFactory = storageClientFactory;
        _contentCacheFactory = contentCacheFactory;
        _remoteProtocolFactory = remoteProtocolFactory;
        _options = options;
        _timeProvider = timeProvider;
        _loggerFactory = loggerFactory;
        _licenseEntitlements = licenseEntitlements;
        _passwordPrompt = passwordPrompt;
    }

    /// <inheritdoc />
    public Task<IBucketFileSystem> OpenAsync(BucketConnectionId connectionId, bool readOnly, CancellationToken cancellationToken) =>
        OpenAsync(connectionId, readOnly, trustPrompt: null, cancellationToken);

    /// <inheritdoc />
    public async Task<IBucketFileSystem> OpenAsync(BucketConnectionId connectionId, bool readOnly, IServerTrustPrompt? trustPrompt, CancellationToken cancellationToken)
    {
        var endpoint = await _connectionCatalog.ResolveEndpointAsync(connectionId, cancellationToken);

        if (endpoint.Encryption is null)
        {
            return await OpenPlainAsync(endpoint, readOnly, trustPrompt, null, cancellationToken);
        }

        // The license is checked only for encrypted endpoints opened for writing. Without the
        // entitlement the open still succeeds, but read-only.
        if (!readOnly && !await CanWriteEncryptedAsync(cancellationToken))
        {
            readOnly = true;
        }

        return await WithPasswordAsync(connectionId, endpoint, session => OpenPlainAsync(endpoint, readOnly, trustPrompt, session, cancellationToken), cancellationToken);
    }

    /// <inheritdoc />
    public async Task<IBucketFileSystem> OpenSnapshotAsync(BucketConnectionId connectionId, DateTimeOffset pointInTime, CancellationToken cancellationToken)
    {
        var endpoint = await _connectionCatalog.ResolveEndpointAsync(connectionId, cancellationToken);

        // Rejected before any password handling, so the user is never prompted for a connection
        // that cannot take a snapshot.
        if (endpoint.IsFileServer)
        {
            throw new FileSystemException(FileSystemError.NotSupported, Strings.FileServerNoSnapshots);
        }

        if (endpoint.Encryption is null)
        {
            return await OpenSnapshotAsync(endpoint, pointInTime, session: null, cancellationToken);
        }

        return await WithPasswordAsync(connectionId, endpoint, session => OpenSnapshotAsync(endpoint, pointInTime, session, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Supplies the stored password, or asks until the server accepts it.
    /// </summary>
    private async Task<IBucketFileSystem> WithPasswordAsync(BucketConnectionId connectionId, BucketEndpoint endpoint, Func<EncryptionSession, Task<IBucketFileSystem>> open, CancellationToken cancellationToken)
    {
        var options = endpoint.Encryption!;
        // A stored password is kept only when the options report one. Salt is passed through as
        // stored.
        var stored = options.HasPassword ? new EncryptionPasswords(options.Password!, options.Salt) : null;

        for (var attempt = 0; attempt <= PasswordAttempts; attempt++)
        {
            // The stored password is tried only on attempt 0. Every later attempt, and attempt 0
            // when nothing is stored, goes to the prompt.
            var passwords = attempt == 0 && stored is not null ? stored : null;

            if (passwords is null)
            {
                if (_passwordPrompt is null)
                {
                    // With no prompt, a missing stored password is reported as required rather
                    // than wrong.
                    throw attempt == 0 ? PasswordRequired(endpoint) : EncryptionVerifier.WrongPassword();
                }

                // PreviousAttemptFailed is false on attempt 0, so the first prompt does not claim
                // an earlier failure.
                var request = new EncryptionPasswordRequest(connectionId, endpoint.ConnectionName, options.UsesSalt, PreviousAttemptFailed: attempt > 0);
                // A null answer from the prompt ends the loop with PasswordRequired rather than
                // counting as a wrong attempt.
                passwords = await _passwordPrompt.AskAsync(request, cancellationToken) ?? throw PasswordRequired(endpoint);
            }

            // Creating the session runs on the thread pool. The token only stops the work before
            // it starts.
            var session = await Task.Run(() => EncryptionSession.Create(options, passwords), cancellationToken);

            try
            {
                // open takes over the session. The openers shown dispose it, or the wrapper
                // holding it, when they fail.
                return await open(session);
            }
            catch (FileSystemException ex) when (ex.Error == FileSystemError.EncryptionPasswordWrong && attempt < PasswordAttempts && _passwordPrompt is not null)
            {
                // Only wrong-password errors are swallowed, and only before the last attempt with
                // a prompt available. On attempt 3, or with no prompt, the error propagates
                // unchanged. Any other error always propagates.
                _loggerFactory.CreateLogger<BucketFileSystemFactory>().LogInformation("The encryption password for {Connection} was not accepted.", endpoint.ConnectionName);
            }
        }

        throw EncryptionVerifier.WrongPassword();
    }

    /// <summary>
    /// Checks in order: file server first, then a non-blank bucket name, otherwise the account
    /// view. A bucket name of "  " counts as blank and opens the account.
    /// </summary>
    private async Task<IBucketFileSystem> OpenPlainAsync(BucketEndpoint endpoint, bool readOnly, IServerTrustPrompt? trustPrompt, EncryptionSession? session, CancellationToken cancellationToken)
    {
        if (endpoint.IsFileServer)
        {
            return await OpenFileServerAsync(endpoint, readOnly, trustPrompt, session, cancellationToken);
        }

        if (!string.IsNullOrWhiteSpace(endpoint.BucketName))
        {
            return await OpenBucketAsync(endpoint, readOnly, session, cancellationToken);
        }

        // The account owns the session. Each bucket it opens gets session?.Share() and an endpoint
        // whose RootPrefix is cleared, so the connection's prefix does not apply to buckets picked
        // from the account list.
        var account = new AccountFileSystem(
            endpoint.ConnectionName,
            readOnly,
            listBuckets: ct => _storageClientFactory.ListBucketsAsync(endpoint, ct),
            openBucket: (bucket, ct) => OpenBucketAsync(endpoint with { BucketName = bucket, RootPrefix = string.Empty }, readOnly, session?.Share(), ct),
            _timeProvider,
            features: session is null ? FileSystemFeatures.ObjectStorage : EncryptedObjectStorageFeatures,
            owned: session);

        try
        {
            // Listing "/" lists buckets, which surfaces credential or endpoint errors before the
            // account is returned.
            await account.ListDirectoryAsync("/", cancellationToken);
        }
        catch
        {
            await account.DisposeAsync();
            throw;
        }

        return account;
    }

    private async Task<IBucketFileSystem> OpenSnapshotAsync(BucketEndpoint endpoint, DateTimeOffset pointInTime, EncryptionSession? session, CancellationToken cancellationToken)
    {
        IBucketFileSystem fileSystem;

        if (string.IsNullOrWhiteSpace(endpoint.BucketName))
        {
            // An account snapshot is always read-only. Its openBucket ignores the token because
            // CreateSnapshot does no I/O.
            fileSystem = new AccountFileSystem(
                endpoint.ConnectionName,
                isReadOnly: true,
                listBuckets: ct => _storageClientFactory.ListBucketsAsync(endpoint, ct),
                openBucket: (bucket, _) => Task.FromResult(CreateSnapshot(endpoint with { BucketName = bucket, RootPrefix = string.Empty }, pointInTime, session?.Share())),
                _timeProvider,
                features: session is null ? FileSystemFeatures.ObjectStorage : EncryptedObjectStorageFeatures,
                owned: session);
        }
        else
        {
            // For a single bucket the snapshot receives the session itself, not a shared copy.
            fileSystem = CreateSnapshot(endpoint, pointInTime, session);

            // Check the password before anything is listed.
            if (session is not null && fileSystem is SnapshotFileSystem snapshot && snapshot.Storage is EncryptingObjectStorageClient client
                && await client.VerifyAsync(createControlFile: false, cancellationToken) == EncryptionCheck.WrongPassword)
            {
                await fileSystem.DisposeAsync();
                throw EncryptionVerifier.WrongPassword();
            }
        }

        // Listing a bucket also confirms that it exists.
        try
        {
            await fileSystem.ListDirectoryAsync("/", cancellationToken);
        }
        catch
        {
            await fileSystem.DisposeAsync();
            throw;
        }

        return fileSystem;
    }

    /// <summary>
    /// Talks to a dedicated file server over SFTP, FTP or FTPS.
    /// </summary>
    private async Task<IBucketFileSystem> OpenFileServerAsync(BucketEndpoint endpoint, bool readOnly, IServerTrustPrompt? trustPrompt, EncryptionSession? session, CancellationToken cancellationToken)
    {
        // Chosen before connecting so every log line for an encrypted server goes through the
        // redacting wrapper.
        var logger = Logger<RemoteDirectoryFileSystem>(session);
        IRemoteFileProtocol protocol;

        try
        {
            protocol = await _remoteProtocolFactory.ConnectAsync(endpoint, trustPrompt, cancellationToken);
        }
        catch
        {
            // No wrapper owns the session yet, so it is disposed here directly.
            session?.Dispose();
            throw;
        }

        if (session is not null)
        {
            var encrypting = new EncryptingRemoteFileProtocol(protocol, session);
            protocol = encrypting;

            try
            {
                // A control file may be created only when the file system is writable. A read-only
                // open just checks.
                if (await encrypting.VerifyAsync(createControlFile: !readOnly, cancellationToken) == EncryptionCheck.WrongPassword)
                {
                    throw EncryptionVerifier.WrongPassword();
                }
            }
            catch
            {
                // Disposing the wrapper replaces disposing the bare session, since the wrapper now
                // holds it.
                await encrypting.DisposeAsync();
                throw;
            }
        }

        var fileSystem = new RemoteDirectoryFileSystem(
            endpoint.ConnectionName,
            readOnly,
            protocol,
            _contentCacheFactory.Create(endpoint),
            _options.DirectoryListingTtl,
            _timeProvider,
            logger,
            clearCacheOnDispose: endpoint.Encryption?.ClearCacheOnDisconnect == true);

        try
        {
            await fileSystem.ListDirectoryAsync("/", cancellationToken);
            // Runs after the listing succeeds and returns how many files left from an earlier
            // session were uploaded. Zero is not logged.
            var pending = await fileSystem.UploadPendingChangesAsync(cancellationToken);
            if (pending > 0)
            {
                logger.LogInformation("Uploaded {Count} file(s) changed in an earlier session.", pending);
            }
        }
        catch
        {
            await fileSystem.DisposeAsync();
            throw;
        }

        return fileSystem;
    }

    /// <summary>
    /// Opens one object bucket, verifying its password once if it is encrypted.
    /// </summary>
    private async Task<IBucketFileSystem> OpenBucketAsync(BucketEndpoint endpoint, bool readOnly, EncryptionSession? session, CancellationToken cancellationToken)
    {
        var logger = Logger<BucketFileSystem>(session);
        // CreateStorage returns the encrypting client only when a session is given, so the type
        // test below also tells whether the bucket is encrypted.
        var storage = CreateStorage(endpoint, session);

        if (storage is EncryptingObjectStorageClient client)
        {
            try
            {
                if (await client.VerifyAsync(createControlFile: !readOnly, cancellationToken) == EncryptionCheck.WrongPassword)
                {
                    throw EncryptionVerifier.WrongPassword();
                }
            }
            catch
            {
                // Synchronous dispose of the encrypting client, which holds the session, before
                // the error propagates.
                client.Dispose();
                throw;
            }
        }

        var fileSystem = new BucketFileSystem(
            endpoint.ConnectionName,
            readOnly,
            storage,
            _contentCacheFactory.Create(endpoint),
            new ObjectKeyMapper(endpoint.RootPrefix),
            _options.DirectoryListingTtl,
            _timeProvider,
            logger,
            clearCacheOnDispose: endpoint.Encryption?.ClearCacheOnDisconnect == true);

        try
        {
            await fileSystem.ListDirectoryAsync("/", cancellationToken);
            var changed = await fileSystem.UploadPendingChangesAsync(cancellationToken);
            if (changed > 0)
            {
                logger.LogInformation("Uploaded {Count} file(s) changed in an earlier session.", changed);
            }
        }
        catch
        {
            await fileSystem.DisposeAsync();
            throw;
        }

        return fileSystem;
    }

    private IBucketFileSystem CreateSnapshot(BucketEndpoint endpoint, DateTimeOffset pointInTime, EncryptionSession? session) =>
        new SnapshotFileSystem(
            endpoint.ConnectionName,
            CreateStorage(endpoint, session),
            new ObjectKeyMapper(endpoint.RootPrefix),
            pointInTime,
            System.IO.Path.Combine(System.IO.Path.GetTempPath(), "S3BucketClient", "snapshots", Guid.NewGuid().ToString("N")),
            Logger<SnapshotFileSystem>(session));

    private IObjectStorageClient CreateStorage(BucketEndpoint endpoint, EncryptionSession? session)
    {
        var client = _storageClientFactory.Create(endpoint);
        // The encrypting client receives the root prefix along with the session, which wraps the
        // raw client from the factory.
        return session is null ? client : new EncryptingObjectStorageClient(client, endpoint.RootPrefix, session);
    }

    private ILogger<T> Logger<T>(EncryptionSession? session)
    {
        var logger = _loggerFactory.CreateLogger<T>();
        // Encrypted connections log through RedactingLogger wrapping the factory logger. Plain
        // ones use the factory logger directly.
        return session is null ? logger : new RedactingLogger<T>(logger);
    }

    private async Task<bool> CanWriteEncryptedAsync(CancellationToken cancellationToken) =>
        _licenseEntitlements is null || (await _licenseEntitlements.GetAsync(cancellationToken)).CanWriteEncrypted;

    private static FileSystemException PasswordRequired(BucketEndpoint endpoint) =>
        new(FileSystemError.EncryptionPasswordRequired, string.Format(Strings.EncryptionPasswordRequired, endpoint.ConnectionName));
}
