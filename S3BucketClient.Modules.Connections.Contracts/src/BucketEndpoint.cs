namespace S3BucketClient.Modules.Connections.Contracts;

/// <summary>Connection settings for one S3-compatible object storage endpoint.</summary>
/// <param name="ConnectionName">Display name for the saved connection.</param>
/// <param name="Provider">The storage provider, deciding credential type and URL rules.</param>
/// <param name="ServiceUrl">API endpoint URL (e.g. https://account.r2.cloudflarestorage.com); null for Amazon S3's own endpoint.</param>
/// <param name="Region">Service region; "auto" is typical for R2, "us-east-1" for generic S3.</param>
/// <param name="BucketName">Target bucket name.</param>
/// <param name="RootPrefix">Optional folder prefix used as the working directory.</param>
/// <param name="ForcePathStyle">Use path-style URLs (host/bucket/key) instead of virtual-hosted style.</param>
/// <param name="AccessKeyId">Access key id; null signs in through the default credential chain.</param>
/// <param name="SecretAccessKey">Secret access key.</param>
public sealed record BucketEndpoint(
    string ConnectionName,
    StorageProvider Provider,
    string? ServiceUrl,
    string Region,
    string BucketName,
    string RootPrefix,
    bool ForcePathStyle = false,
    string? AccessKeyId = null,
    string? SecretAccessKey = null)
{
    /// <summary>GCS project id for service-account mode; replaces access keys when Provider is GoogleCloudStorage.</summary>
    public string? ProjectId { get; init; }

    /// <summary>Azure Blob settings; required when Provider is AzureBlobStorage (BucketName is the container, "" the whole account).</summary>
    public AzureBlobOptions? Azure { get; init; }

    /// <summary>SFTP settings; required when Provider is Sftp.</summary>
    public SftpOptions? Sftp { get; init; }

    /// <summary>FTP/FTPS settings; required when Provider is Ftp.</summary>
    public FtpOptions? Ftp { get; init; }

    /// <summary>WebDAV settings; required when Provider is WebDav.</summary>
    public WebDavOptions? WebDav { get; init; }

    /// <summary>When present, data files are encrypted/decrypted transparently with a key held only by this app.</summary>
    public EncryptionOptions? Encryption { get; init; }

    /// <summary>True when this connection encrypts data at rest.</summary>
    public bool IsEncrypted => Encryption is not null;

    /// <summary>True when the connection targets Azure Blob Storage, which uses its own SDK.</summary>
    public bool IsAzure => Provider == StorageProvider.AzureBlobStorage;

    /// <summary>True when the connection targets an SFTP/FTP/FTPS server handled outside the S3 SDK stack.</summary>
    public bool IsFileServer => FileServers.IsFileServer(Provider);

    /// <summary>
    /// The host requests go to: the service URL's host, Amazon's regional S3 host, the Azure account's blob
    /// host, or the file server's host.
    /// </summary>
    public string EffectiveHost =>
        Uri.TryCreate(ServiceUrl, UriKind.Absolute, out var uri) ? uri.Host
        : Sftp is not null ? Sftp.Host
        : Ftp is not null ? Ftp.Host
        : WebDav is not null ? WebDav.Url.Host
        : IsAzure ? $"{Azure?.AccountName}.blob.core.windows.net"
        : $"s3.{Region}.amazonaws.com";

    /// <summary>Whether S3 requests use path-style URLs; null where S3 addressing does not apply.</summary>
    public bool? EffectivePathStyle => IsAzure || IsFileServer ? null : ForcePathStyle;

    /// <summary>Short display name for UI lists.</summary>
    public override string ToString() => $"{ConnectionName} ({Provider}: {BucketName}/{RootPrefix})";
}
