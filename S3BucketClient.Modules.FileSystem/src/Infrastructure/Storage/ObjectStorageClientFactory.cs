using System.Collections.Generic;
using System.Linq;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.FileSystem.Application.Abstractions;
using S3BucketClient.Modules.FileSystem.Application.DTO;
using S3BucketClient.Modules.FileSystem.Resources;

namespace S3BucketClient.Modules.FileSystem.Infrastructure.Storage;

/// <summary>
/// Routes to the per-protocol factory that serves the endpoint: Azure Blob
/// gets <see cref="AzureBlobStorageClientFactory"/>; every other provider
/// shares <see cref="S3ObjectStorageClientFactory"/>.
/// </summary>
public sealed class ObjectStorageClientFactory : IObjectStorageClientFactory, IBucketLister
{
    private readonly S3ObjectStorageClientFactory _s3;
    private readonly AzureBlobStorageClientFactory _azure;

    public ObjectStorageClientFactory(S3ObjectStorageClientFactory s3, AzureBlobStorageClientFactory azure)
    {
        _s3 = s3;
        _azure = azure;
    }

    /// <summary>
    /// Both Create and listing go through For, so backend routing stays in one place.
    /// </summary>
    public IObjectStorageClient Create(BucketEndpoint endpoint) => For(endpoint).Create(endpoint);

    public Task<IReadOnlyList<BucketInfo>> ListBucketsAsync(BucketEndpoint endpoint, CancellationToken cancellationToken) =>
        For(endpoint).ListBucketsAsync(endpoint, cancellationToken);

    /// <summary>
    /// Convenience over <see cref="ListBucketsAsync"/> for callers that only want
    /// names. Throws for a file server, which has no buckets.
    /// </summary>
    public async Task<IReadOnlyList<string>> ListBucketNamesAsync(
        BucketEndpoint endpoint, CancellationToken cancellationToken)
    {
        // Checked before listing, so a file server never reaches either backend factory.
        if (endpoint.IsFileServer)
        {
            throw new NotSupportedException(Strings.FileServerNoBuckets);
        }

        var buckets = await ListBucketsAsync(endpoint, cancellationToken);
        // Names keep the order in which the backend returned the buckets.
        return buckets.Select(bucket => bucket.Name).ToList();
    }

    /// <summary>
    /// Only AzureBlob routes to the Azure factory. Every other provider value, including any added
    /// later, falls through to the S3 factory.
    /// </summary>
    internal IObjectStorageClientFactory For(BucketEndpoint endpoint) =>
        endpoint.Provider == StorageProvider.AzureBlobStorage ? _azure : _s3;
}
