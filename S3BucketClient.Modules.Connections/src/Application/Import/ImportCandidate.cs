using S3BucketClient.Modules.Connections.Contracts;

namespace S3BucketClient.Modules.Connections.Application.Import;

/// <summary>
/// Where a file-server connection points and how it signs in.
/// </summary>
public sealed record ImportedServer(
    string Host,
    int? Port,
    string UserName,
    string RootPath,
    SftpAuthMode? SftpAuthMode = null,
    string? PrivateKeyPath = null,
    FtpEncryption? Encryption = null,
    bool? PassiveMode = null)
{
    /// <summary>
    /// Whether a password has to be asked for once the connection is saved. A private key needs no
    /// password, nor does an anonymous FTP account or a WebDAV server without a user name.
    /// </summary>
    public bool NeedsPassword(StorageProvider provider)
    {
        // For SFTP, an unset auth mode counts as needing a password. Providers that are not file
        // servers never ask.
        return provider switch
        {
            StorageProvider.Sftp => SftpAuthMode != Contracts.SftpAuthMode.PrivateKey,
            StorageProvider.Ftp => !FileServers.IsAnonymousFtpUser(UserName),
            StorageProvider.WebDav => !string.IsNullOrWhiteSpace(UserName),
            _ => false
        };
    }
}

/// <summary>
/// A crypt layer another application kept around an S3 bucket: how names are encoded and the
/// passphrases that unlock it.
/// </summary>
public sealed record ImportedEncryption(
    EncryptionNameMode NameMode,
    EncryptionNameEncoding NameEncoding,
    bool EncryptDirectoryNames,
    string? Password,
    string? Salt,
    string? Suffix)
{
    /// <summary>
    /// Only the naming options are shown, so logging or displaying the record never prints the
    /// password or salt.
    /// </summary>
    public override string ToString() => $"crypt ({NameMode}, {NameEncoding})";
}
