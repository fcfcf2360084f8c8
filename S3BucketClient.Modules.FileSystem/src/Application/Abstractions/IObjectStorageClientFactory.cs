using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.FileSystem.Application.DTO;

namespace S3BucketClient.Modules.FileSystem.Application.Abstractions;

/// <summary>
/// Abstract factory that builds an <see cref="IObjectStorageClient"/> for a declared bucket endpoint.
/// Isolates the FileSystem module from any concrete S3 SDK or provider implementation.
/// </summary>
public interface IObjectStorageClientFactory
{
    /// <summary>
    /// Builds (or resolves a cached) object-storage client for the supplied endpoint.
    /// </summary>
    /// <param name="endpoint">Desired-state description of the bucket and access context.</param>
    /// <returns>Provider-neutral storage client bound to the endpoint.</returns>
    IObjectStorageClient Create(BucketEndpoint endpoint);

    /// <summary>
    /// Enumerates the buckets visible to the provider account behind the endpoint — the session-level
    /// discovery used to build a connection profile, independent of any bucket binding. Uses the provider's
    /// <em>global</em> endpoint, never a bucket-specific one, and reads only the entries the account is
    /// authorized to see (which may be a subset of those that exist).
    /// </summary>
    /// <param name="endpoint">Account-level connection; its <see cref="BucketEndpoint.BucketName"/> is not consulted.</param>
    /// <param name="cancellationToken">Respects operation cancellation.</param>
    Task<IReadOnlyList<BucketInfo>> ListBucketsAsync(BucketEndpoint endpoint, CancellationToken cancellationToken);
}
