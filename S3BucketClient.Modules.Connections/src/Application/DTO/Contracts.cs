/*
 * Records holding a storage connection's settings as entered, with provider-specific values in
 * optional constructor parameters and init-only properties, plus an optional nested encryption
 * draft.
 */
using S3BucketClient.Modules.Connections.Contracts;

namespace S3BucketClient.Modules.Connections.Application.DTO;

public sealed record BucketConnectionDraft(
    BucketConnectionId? Id,
    string Name,
    StorageProvider Provider,
    string ServiceUrl,
    string Region,
    string BucketName,
    string RootPrefix,
    bool? ForcePathStyle,
    string AccessKeyId,
    string PlainSecretAccessKey,
    string? ProjectId = null,
    string? AzureAccountName = null,
    AzureAuthMode? AzureAuthMode = null)
{
    /// <summary>
    /// These init-only properties default to null and can be set only in an object initializer, so
    /// building the record from its positional parameters alone leaves them unset.
    /// </summary>
    public string? Host { get; init; }
    public int? Port { get; init; }
    public string? UserName { get; init; }
    public string? RootPath { get; init; }
    public SftpAuthMode? SftpAuthMode { get; init; }
    public string? PrivateKeyPath { get; init; }
    public FtpEncryption? FtpEncryption { get; init; }
    public bool? FtpPassiveMode { get; init; }

    public EncryptionDraft? Encryption { get; init; }
}

public sealed record EncryptionDraft(
    EncryptionNameMode NameMode,
    EncryptionNameEncoding NameEncoding,
    bool EncryptDirectoryNames,
    string Password,
    string Salt,
    bool UsesSalt,
    bool RememberPassword,
    bool ClearCacheOnDisconnect = true,
    string? Suffix = null)
{
    /// <summary>
    /// The text names only the two modes and RememberPassword, so Password, Salt and Suffix never
    /// appear in it.
    /// </summary>
    public override string ToString() =>
        $"encryption ({NameMode}, {NameEncoding}, remember: {RememberPassword})";
}
