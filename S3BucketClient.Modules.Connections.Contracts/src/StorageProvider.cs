namespace S3BucketClient.Modules.Connections.Contracts;

/// <summary>
/// The storage service a connection talks to. The provider picker lists the object-storage members in
/// declaration order, so keep it.
/// </summary>
public enum StorageProvider
{
    AmazonS3,
    MinIO,
    CloudflareR2,
    Wasabi,
    BackblazeB2,
    DigitalOceanSpaces,
    GoogleCloudStorage,
    AzureBlobStorage,
    /// <summary>Any other service that speaks the S3 API.</summary>
    S3Compatible,
    Sftp,
    Ftp,
    WebDav
}

/// <summary>How an Azure Blob connection signs in; the first member is the default.</summary>
public enum AzureAuthMode
{
    AccountKey,
    SasToken,
    ConnectionString,
    /// <summary>DefaultAzureCredential: no secret is stored.</summary>
    Default
}

/// <summary>How an SFTP connection signs in.</summary>
public enum SftpAuthMode
{
    Password,
    PrivateKey
}

/// <summary>TLS for an FTP connection.</summary>
public enum FtpEncryption
{
    None,
    Implicit,
    Explicit
}

/// <summary>rclone crypt's <c>filename_encryption</c> setting.</summary>
public enum EncryptionNameMode
{
    Standard,
    Obfuscate,
    Off
}

/// <summary>rclone crypt's <c>filename_encoding</c> setting.</summary>
public enum EncryptionNameEncoding
{
    Base32,
    Base64,
    Base32768
}

/// <summary>The outcome of one step of a connection test.</summary>
public enum ConnectionTestStatus
{
    Passed,
    Warning,
    Failed,
    Skipped
}
