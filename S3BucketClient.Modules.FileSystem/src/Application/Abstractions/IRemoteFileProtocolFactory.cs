using System.Threading;
using System.Threading.Tasks;
using S3BucketClient.Modules.Connections.Contracts;

namespace S3BucketClient.Modules.FileSystem.Application.Abstractions;

/// <summary>
/// Abstract factory that opens an authenticated <see cref="IRemoteFileProtocol"/> session.
/// The caller names the server, picks the wire protocol, and supplies credentials — the
/// factory rejects that protocol's own implausible defaults rather than silently correcting them.
/// </summary>
public interface IRemoteFileProtocolFactory
{
    /// <summary>
    /// Connects, applies the protocol's encryption policy, and authenticates.
    /// </summary>
    /// <param name="endpoint">Desired-state description of the server and wire protocol.</param>
    /// <param name="trustPrompt">Receives the presented certificate before it is trusted; may decline.
    /// Unused by FTP, which has no certificate.</param>
    /// <param name="cancellationToken">Respects caller cancellation.</param>
    /// <exception cref="RemoteConnectionException">Connection, encryption or sign-in failed — or the
    /// endpoint names no usable server, or its wire protocol has no implementation registered.</exception>
    Task<IRemoteFileProtocol> ConnectAsync(BucketEndpoint endpoint, IServerTrustPrompt trustPrompt, CancellationToken cancellationToken);
}
