using System.Threading;
using System.Threading.Tasks;
using S3BucketClient.Modules.Connections.Contracts;

namespace S3BucketClient.Modules.FileSystem.Application.Abstractions;

/// <summary>
/// Remembers which servers the user has already trusted, so a certificate they accepted once is accepted
/// on every later connection until it changes.
/// </summary>
/// <remarks>
/// Only the certificate and the server's own identity are stored; credentials are never written here.
/// Comparison happens against fingerprints already held in memory, so a missing or unreadable store file
/// is a reason to ask, never to crash.
/// </remarks>
public interface IServerTrustStore
{
    /// <summary>Compares a presented identity with the one recorded for the same server.</summary>
    /// <param name="identity">What the server presented on this handshake.</param>
    /// <returns>Whether it matches what was approved before.</returns>
    ServerTrustCheck Check(ServerIdentity identity);

    /// <summary>Records an identity as trusted, replacing any previous fingerprint for the same server.</summary>
    /// <param name="identity">The certificate the user has approved.</param>
    /// <param name="cancellationToken">Respects caller cancellation.</param>
    Task TrustAsync(ServerIdentity identity, CancellationToken cancellationToken);
}

/// <summary>
/// How a presented certificate compares with what was approved before.
/// </summary>
public enum ServerTrustState
{
    /// <summary>The fingerprint matches the one on record.</summary>
    Trusted = 0,

    /// <summary>No certificate is on record for this server — a first-time connection.</summary>
    Unknown = 1,

    /// <summary>A certificate is on record but it differs from the one presented. Usually a certificate
    /// renewal; possibly a server being replaced, which is why this is never silently trusted.</summary>
    Changed = 2,
}
