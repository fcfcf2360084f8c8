using System.Text.Json.Serialization;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Shared.Cryptography;

namespace S3BucketClient.Modules.Connections.Domain.Entities;

/// <summary>
/// The rclone-crypt layout of an encrypted connection. It holds no secret: the password and the
/// salt live in the secret store.
/// </summary>
public sealed class ConnectionEncryption
{
    public EncryptionNameMode NameMode { get; set; }

    public EncryptionNameEncoding NameEncoding { get; set; }

    public bool EncryptDirectoryNames { get; set; } = true;

    /// <summary>Null means rclone's default ".bin".</summary>
    public string? Suffix { get; set; }

    public bool UsesSalt { get; set; }

    public bool RememberPassword { get; set; }

    public bool ClearCacheOnDisconnect { get; set; } = true;

    [JsonIgnore]
    public string EffectiveSuffix => RcloneCryptSettings.NormalizeSuffix(Suffix ?? EncryptionOptions.DefaultSuffix);
}
