using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.FileSystem.Application;
using S3BucketClient.Modules.FileSystem.Application.Abstractions;
using S3BucketClient.Modules.FileSystem.Application.DTO;
using BucketInfo = S3BucketClient.Modules.FileSystem.Application.DTO.BucketInfo;

namespace S3BucketClient.Modules.FileSystem.Infrastructure.Storage;

/// <summary>
/// Builds an <see cref="IObjectStorageClient" /> for a stored endpoint. AWS uses native connection;
/// every other provider goes through its S3-compatible API, addressed by its service URL. Nothing
/// provider specific lives above this class.
/// </summary>
public sealed class S3ObjectStorageClientFactory(FileSystemOptions options) : IObjectStorageClientFactory
{
    private const long BytesPerMegabyte = 1024L * 1024L;

    private readonly FileSystemOptions _options = options;

    /// <summary>
    /// The service's own header for listing the project's buckets. S3 Interoperability sends the
    /// header on one call.
    /// </summary>
    internal const string GoogleProjectIdHeader = "x-goog-project-id";

    /// <inheritdoc />
    public IObjectStorageClient Create(BucketEndpoint endpoint)
    {
        var s3 = CreateS3(endpoint, out var isAmazon);
        // The threshold never drops below 5 MB, S3's smallest multipart part size. A setting of 0
        // or 3 gives 5 × 1,048,576 = 5,242,880 bytes, and 16 gives 16,777,216.
        var thresholdBytes = Math.Max(5L, _options.MultipartThresholdMegabytes) * BytesPerMegabyte;
        return new S3ObjectStorageClient(s3, endpoint.BucketName, thresholdBytes, isAmazon, endpoint.Provider);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<BucketInfo>> ListBucketsAsync(BucketEndpoint endpoint,
        CancellationToken cancellationToken)
    {
        // This client is made for this call alone, so the finally below disposes it. The client
        // built in Create is handed to S3ObjectStorageClient instead.
        var s3 = CreateS3(endpoint, out _);
        try
        {
            var buckets = new List<BucketInfo>();
            string? continuationToken = null;
            do
            {
                var response = await s3.ListBucketsAsync(new ListBucketsRequest { ContinuationToken = continuationToken }, cancellationToken);
                // The service may send no bucket list, which counts as no buckets. A creation date
                // is taken as UTC and only relabelled, never shifted, and a missing one stays
                // null.
                buckets.AddRange((response.Buckets ?? []).Select(bucket => new BucketInfo(bucket.BucketName, bucket.CreationDate is { } created ? new DateTimeOffset(DateTime.SpecifyKind(created, DateTimeKind.Utc)) : null)));
                // An empty token ends the loop the same as null, so a service that answers "" is
                // not asked for the same page again.
                continuationToken = string.IsNullOrEmpty(response.ContinuationToken) ? null : response.ContinuationToken;
            } while (continuationToken is not null);
            return buckets;
        }
        finally
        {
            s3.Dispose();
        }
    }

    /// <summary>
    /// The S3 client for an endpoint, for callers that answer a chain of questions against one
    /// endpoint. <paramref name="probeTimeout" /> bounds a connection test: without it a name the
    /// DNS cannot resolve sits for the SDK's default 100 seconds.
    /// </summary>
    internal static AmazonS3Client CreateS3(BucketEndpoint endpoint, out bool isAmazon, TimeSpan? probeTimeout = null)
    {
        var s3 = CreateClient(endpoint, out isAmazon, probeTimeout);
        // S3 Interoperability pins the account its non-standard listing is billed and scoped to with
        // an x-goog-project-id header on that one call. The other calls authenticate with HMAC and
        // name their own bucket, and a transfer manager task carries no HTTP context to read a header
        // from, so this rides the SDK's pipeline rather than the call site, and only on the call that
        // needs it.
        if (endpoint.Provider == StorageProvider.GoogleCloudStorage && string.IsNullOrWhiteSpace(endpoint.ProjectId) == false)
        {
            var projectId = endpoint.ProjectId.Trim();
            // Each call builds a new client, so this handler is attached once per client and never
            // stacks.
            s3.BeforeRequestEvent += (_, args) =>
            {
                if (args is WebServiceRequestEventArgs { Request: ListBucketsRequest } request)
                {
                    request.Headers[GoogleProjectIdHeader] = projectId;
                }
            };
        }
        return s3;
    }

    private static AmazonS3Client CreateClient(BucketEndpoint endpoint, out bool isAmazon, TimeSpan? probeTimeout)
    {
        // An Amazon endpoint with its own service URL is treated as S3-compatible, with the
        // relaxed checksums below.
        isAmazon = endpoint.Provider == StorageProvider.AmazonS3 && string.IsNullOrWhiteSpace(endpoint.ServiceUrl);
        var config = new AmazonS3Config
        {
            ForcePathStyle = endpoint.ForcePathStyle
        };

        if (probeTimeout is { } timeout)
        {
            config.Timeout = timeout;
            // With no retries, the probe timeout bounds the whole test instead of being spent
            // again on each retry.
            config.MaxErrorRetry = 0;
        }

        if (!string.IsNullOrWhiteSpace(endpoint.ServiceUrl) && endpoint.ServiceUrl is { } serviceUrl)
        {
            config.ServiceURL = serviceUrl;
            // Requests are signed for the stored region, not one inferred from the URL.
            config.AuthenticationRegion = endpoint.Region;
        }
        else
        {
            config.RegionEndpoint = RegionEndpoint.GetBySystemName(endpoint.Region);
        }

        if (isAmazon == false)
        {
            // Services track the large checksum Amazon added, and some of them will not take it.
            config.RequestChecksumCalculation = RequestChecksumCalculation.WHEN_REQUIRED;
            config.ResponseChecksumValidation = ResponseChecksumValidation.WHEN_REQUIRED;
        }

        // With no access key, the SDK resolves credentials from its default chain.
        if (endpoint.AccessKeyId is null)
        {
            return new AmazonS3Client(config);
        }

        return new AmazonS3Client(new BasicAWSCredentials(endpoint.AccessKeyId, endpoint.SecretAccessKey), config);
    }
}
