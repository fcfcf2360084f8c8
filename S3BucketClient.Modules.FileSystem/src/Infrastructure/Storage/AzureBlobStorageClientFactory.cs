/*
 * Builds Azure Blob Storage service clients for a connection endpoint, choosing the credential by
 * the endpoint's auth mode, and either wraps one in an object storage client or lists the
 * account's containers with it. Create and ListBucketsAsync both go through CreateService.
 * CreateService first requires the endpoint's Azure options and, for every mode except connection
 * string, resolves the account URI through ServiceUri. Storage request failures during listing are
 * rethrown in translated form.
 */
using Azure;
using Azure.Core;
using Azure.Identity;
using Azure.Storage;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.FileSystem.Application;
using S3BucketClient.Modules.FileSystem.Application.Abstractions;
using S3BucketClient.Modules.FileSystem.Application.DTO;

namespace S3BucketClient.Modules.FileSystem.Infrastructure.Storage;

/// <summary>
/// Creates Azure Blob Storage service instances for one endpoint's connection properties
/// and enumerates the containers of an account.
/// </summary>
public sealed class AzureBlobStorageClientFactory(FileSystemOptions options) : IObjectStorageClientFactory
{
    /// <summary>Bytes per mebibyte — the unit of the <c>MultipartThresholdMegabytes</c> option.</summary>
    private const long BytesPerMegabyte = 1_048_576;

    private readonly FileSystemOptions _options = options;

    public IObjectStorageClient Create(BucketEndpoint endpoint)
    {
        var azure = RequireAzure(endpoint);
        var service = CreateService(endpoint);
        // Only SAS mode hands the secret on to the client; every other mode passes null.
        var secret = azure.AuthMode == AzureAuthMode.SasToken ? azure.Secret : null;
        // The threshold option is clamped to at least 1 MiB: a setting of 0 or less gives
        // 1,048,576 bytes, and 8 gives 8,388,608.
        return new AzureBlobStorageClient(service, endpoint.BucketName, azure.AuthMode, secret,
            Math.Max(1L, _options.MultipartThresholdMegabytes) * BytesPerMegabyte);
    }

    public async Task<IReadOnlyList<BucketInfo>> ListBucketsAsync(BucketEndpoint endpoint, CancellationToken cancellationToken)
    {
        var service = CreateService(endpoint);
        var containers = new List<BucketInfo>();
        try
        {
            // Every page is gathered before the method returns, so a failure partway through
            // discards the containers already read.
            await foreach (var item in service.GetBlobContainersAsync(cancellationToken: cancellationToken).ConfigureAwait(false))
                containers.Add(new BucketInfo(item.Name, item.Properties.LastModified));
        }
        catch (RequestFailedException ex)
        {
            throw AzureBlobStorageClient.Translate(ex, "");
        }

        return containers;
    }

    /// <summary>
    /// Builds the service client for an endpoint (ADR-0013). A set <paramref name="probeTimeout"/> disables
    /// the client's retries and sets its per-request network timeout, so the probe stays bounded.
    /// </summary>
    internal static BlobServiceClient CreateService(BucketEndpoint endpoint, TimeSpan? probeTimeout = null)
    {
        var azure = RequireAzure(endpoint);
        // Pins the Blob service API version instead of taking the library default.
        var options = new BlobClientOptions(BlobClientOptions.ServiceVersion.V2026_02_06);
        if (probeTimeout is { } timeout)
        {
            options.Retry.MaxRetries = 0;
            options.Retry.NetworkTimeout = timeout;
        }

        // A null or whitespace-only secret becomes empty, so the checks below treat it as missing.
        var credential = azure.Secret?.Trim() ?? "";
        if (azure.AuthMode == AzureAuthMode.ConnectionString)
        {
            // A connection string carries its own endpoint, so this path never consults
            // ServiceUri.
            if (credential.Length == 0) throw new ArgumentException(Resources.Strings.AzureCredentialMissing);
            return new BlobServiceClient(credential, options);
        }
        var serviceUri = ServiceUri(endpoint);
        // AccountKey or SasToken with an empty credential falls through to the throwing arm. The
        // SAS token loses any leading '?', and Default mode ignores the secret entirely.
        return azure.AuthMode switch
        {
            AzureAuthMode.AccountKey when credential.Length > 0 => new BlobServiceClient(
                serviceUri, new StorageSharedKeyCredential(azure.AccountName, credential), options),
            AzureAuthMode.SasToken when credential.Length > 0 => new BlobServiceClient(
                serviceUri, new AzureSasCredential(credential.TrimStart('?')), options),
            AzureAuthMode.Default => new BlobServiceClient(serviceUri, DefaultCredential(), options),
            _ => throw new ArgumentException(Resources.Strings.AzureCredentialMissing),
        };
    }

    /// <summary>The service (account) URI — the explicit override, or <c>https://{account}.blob.core.windows.net/</c>.</summary>
    internal static Uri ServiceUri(BucketEndpoint endpoint)
    {
        var explicitUrl = endpoint.ServiceUrl;
        if (string.IsNullOrWhiteSpace(explicitUrl))
        {
            var account = RequireAzure(endpoint).AccountName;
            if (string.IsNullOrWhiteSpace(account)) throw new ArgumentException(Resources.Strings.AzureAccountMissing);
            // The account name is inserted as given, without trimming or validation.
            explicitUrl = $"https://{account}.blob.core.windows.net";
        }

        return new Uri(explicitUrl.TrimEnd('/') + '/');
    }

    /// <summary>The chained developer identity — interactive browser login deliberately excluded (ADR-0013).</summary>
    private static TokenCredential DefaultCredential() =>
        new DefaultAzureCredential(new DefaultAzureCredentialOptions { ExcludeInteractiveBrowserCredential = true });

    /// <summary>
    /// An endpoint without Azure options fails with the account-missing message, the same message
    /// ServiceUri uses for a blank account name.
    /// </summary>
    private static AzureBlobOptions RequireAzure(BucketEndpoint endpoint) =>
        endpoint.Azure ?? throw new ArgumentException(Resources.Strings.AzureAccountMissing);
}
