/*
 * Runs a connection test for one endpoint and, if the endpoint has encryption options, checks the
 * encryption password afterwards. The file-server tester or the S3 tester runs first, chosen by
 * IsFileServer. The password check runs only when that report succeeded. It builds an encryption
 * session, wraps a remote protocol or an object storage client in its encrypting counterpart, and
 * asks it to verify. Each outcome is added to the report as one extra step on a `with` copy. A
 * wrong or missing password turns the whole report into a failure.
 */
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.FileSystem.Application.Abstractions;
using S3BucketClient.Modules.FileSystem.Application.Encryption;
using S3BucketClient.Modules.FileSystem.Infrastructure.Storage;
using S3BucketClient.Modules.FileSystem.Resources;

namespace S3BucketClient.Modules.FileSystem.Infrastructure.Remote;

internal sealed class ConnectionTester : IConnectionTester
{
    private readonly S3ConnectionTester _objectStorage;
    private readonly FileServerConnectionTester _fileServers;
    /// <summary>
    /// Optional: when it is null, object storage endpoints skip the password check and the report
    /// comes back unchanged.
    /// </summary>
    private readonly IObjectStorageClientFactory? _storageClientFactory;
    /// <summary>
    /// Optional, like the storage factory: when it is null, file-server endpoints come back without
    /// an encryption step.
    /// </summary>
    private readonly IRemoteFileProtocolFactory? _protocolFactory;

    public ConnectionTester(S3ConnectionTester objectStorage, FileServerConnectionTester fileServers,
        IObjectStorageClientFactory? storageClientFactory = null, IRemoteFileProtocolFactory? protocolFactory = null)
    {
        _objectStorage = objectStorage;
        _fileServers = fileServers;
        _storageClientFactory = storageClientFactory;
        _protocolFactory = protocolFactory;
    }

    public async Task<ConnectionTestReport> TestAsync(ConnectionTestRequest request, CancellationToken cancellationToken)
    {
        // The connection is tested without any of this. The encryption check sits after the
        // connection has passed, so a server nobody can reach keeps the connection's answer of
        // what is wrong instead of this.
        var report = request.Endpoint.IsFileServer
            ? await _fileServers.TestAsync(request, cancellationToken)
            : await _objectStorage.TestAsync(request, cancellationToken);

        // An endpoint with no encryption options, or any failed report, is returned exactly as the
        // tester produced it.
        return report.Succeeded && request.Endpoint.Encryption is { } options
            ? await CheckEncryptionAsync(request, options, report, cancellationToken)
            : report;
    }

    private async Task<ConnectionTestReport> CheckEncryptionAsync(ConnectionTestRequest request,
        EncryptionOptions options, ConnectionTestReport report, CancellationToken cancellationToken)
    {
        var endpoint = request.Endpoint;
        // A missing password fails the whole report even though the connection itself passed,
        // because verification is impossible without one.
        if (options.HasPassword == false)
        {
            return Failed(report, Strings.EncryptionPasswordMissing, null);
        }

        // A bucket that was never named is checked on its own.
        if (endpoint.IsFileServer == false && string.IsNullOrWhiteSpace(endpoint.BucketName))
        {
            return WithStep(report, new ConnectionTestStep(Strings.StepEncryptionPassword,
                ConnectionTestStatus.Skipped, Strings.EncryptionCheckedPerBucket));
        }

        try
        {
            // Deriving the key takes a moment by design, so it runs off the caller's thread.
            var session = await Task.Run(
                () => EncryptionSession.Create(options, new EncryptionPasswords(options.Password!, options.Salt)),
                cancellationToken);

            EncryptionCheck outcome;
            if (endpoint.IsFileServer && _protocolFactory is not null)
            {
                // The trust prompt from the request goes to the protocol factory, so opening this
                // second connection uses the same trust handling as the test.
                var remote = await _protocolFactory.ConnectAsync(endpoint, request.TrustPrompt, cancellationToken);
                await using var encrypting = new EncryptingRemoteFileProtocol(remote, session);
                outcome = await encrypting.VerifyAsync(createControlFile: false, cancellationToken);
            }
            else if (endpoint.IsFileServer == false && _storageClientFactory is not null)
            {
                using var encrypting = new EncryptingObjectStorageClient(_storageClientFactory.Create(endpoint), endpoint.RootPrefix, session);
                outcome = await encrypting.VerifyAsync(createControlFile: false, cancellationToken);
            }
            else
            {
                // No way to look, and no reason to look: a result nobody asked to check reports
                // nothing instead of guessing.
                session.Dispose();
                // The session is disposed just above because no encrypting wrapper took it in this
                // branch.
                return report;
            }

            // WrongPassword fails the report. Verified adds a Passed step. Empty and any other
            // value add a Skipped step, each with its own message.
            return outcome switch
            {
                EncryptionCheck.WrongPassword => Failed(report, Strings.EncryptionWrongPassword, Strings.EncryptionWrongPasswordHint),
                EncryptionCheck.Verified => WithStep(report, new ConnectionTestStep(Strings.StepEncryptionPassword,
                    ConnectionTestStatus.Passed, Strings.EncryptionVerified)),
                EncryptionCheck.Empty => WithStep(report, new ConnectionTestStep(Strings.StepEncryptionPassword,
                    ConnectionTestStatus.Skipped, Strings.EncryptionFolderEmpty)),
                _ => WithStep(report, new ConnectionTestStep(Strings.StepEncryptionPassword, ConnectionTestStatus.Skipped,
                    Strings.EncryptionNothingToCheck))
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Errors other than cancellation become a Warning step and leave Succeeded true.
            // Cancellation propagates to the caller.
            return WithStep(report, new ConnectionTestStep(Strings.StepEncryptionPassword, ConnectionTestStatus.Warning, ex.Message));
        }
    }

    /// <summary>
    /// Builds a new steps list from the old steps plus one, so the report passed in keeps its own
    /// steps.
    /// </summary>
    private static ConnectionTestReport WithStep(ConnectionTestReport report, ConnectionTestStep step) =>
        report with { Steps = [.. report.Steps, step] };

    /// <summary>
    /// Clears Detail so a detail from the connection test does not sit under the encryption
    /// headline. The headline is reused as the failed step's message.
    /// </summary>
    private static ConnectionTestReport Failed(ConnectionTestReport report, string headline, string? hint) =>
        report with
        {
            Succeeded = false,
            Headline = headline,
            Detail = null,
            Hint = hint,
            Steps = [.. report.Steps, new ConnectionTestStep(Strings.StepEncryptionPassword, ConnectionTestStatus.Failed, headline)]
        };
}
