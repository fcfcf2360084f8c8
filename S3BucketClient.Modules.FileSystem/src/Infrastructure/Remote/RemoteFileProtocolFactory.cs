/*
 * Picks and opens the remote file protocol for a bucket endpoint. ConnectAsync switches on the
 * endpoint's provider and calls that protocol's static ConnectAsync only when the matching options
 * block is present. It passes along the shared trust store, the caller's optional trust prompt and
 * a logger created for that protocol type. Any other provider, or a provider whose options are
 * null, throws InvalidOperationException naming the connection.
 */
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.FileSystem.Application.Abstractions;
using S3BucketClient.Modules.FileSystem.Infrastructure.Remote.Ftp;
using S3BucketClient.Modules.FileSystem.Infrastructure.Remote.Sftp;
using S3BucketClient.Modules.FileSystem.Infrastructure.Remote.WebDav;
using S3BucketClient.Modules.FileSystem.Resources;
using Microsoft.Extensions.Logging;

namespace S3BucketClient.Modules.FileSystem.Infrastructure.Remote;

/// <summary>
/// Creates the file-server protocol implementation selected by the endpoint provider.
/// </summary>
public sealed class RemoteFileProtocolFactory : IRemoteFileProtocolFactory
{
    /// <summary>
    /// This same store instance is handed to every protocol connection the factory opens.
    /// </summary>
    private readonly IServerTrustStore _trustStore;
    /// <summary>
    /// Used to create, on each connect, a logger categorized by the concrete protocol type.
    /// </summary>
    private readonly ILoggerFactory _loggerFactory;

    /// <summary>
    /// Initializes the concrete remote-protocol factory.
    /// </summary>
    public RemoteFileProtocolFactory(IServerTrustStore trustStore, ILoggerFactory loggerFactory)
    {
        _trustStore = trustStore;
        _loggerFactory = loggerFactory;
    }

    /// <summary>
    /// Connects using the concrete file-server protocol selected by the endpoint.
    /// </summary>
    public async Task<IRemoteFileProtocol> ConnectAsync(
        BucketEndpoint endpoint,
        IServerTrustPrompt? trustPrompt,
        CancellationToken cancellationToken)
    {
        // The when guards send, for example, provider Sftp with a null endpoint.Sftp to the
        // discard arm, so it throws instead of passing null options on.
        return endpoint.Provider switch
        {
            StorageProvider.Sftp when endpoint.Sftp is { } sftp =>
                await SftpFileProtocol.ConnectAsync(sftp, _trustStore, trustPrompt, _loggerFactory.CreateLogger<SftpFileProtocol>(), cancellationToken),
            StorageProvider.Ftp when endpoint.Ftp is { } ftp =>
                await FtpFileProtocol.ConnectAsync(ftp, _trustStore, trustPrompt, _loggerFactory.CreateLogger<FtpFileProtocol>(), cancellationToken),
            StorageProvider.WebDav when endpoint.WebDav is { } webDav =>
                await WebDavFileProtocol.ConnectAsync(webDav, _trustStore, trustPrompt, _loggerFactory.CreateLogger<WebDavFileProtocol>(), cancellationToken),
            _ => throw new InvalidOperationException(string.Format(Strings.FileServerOptionsMissing, endpoint.ConnectionName))
        };
    }
}
