using System.Text.Json.Serialization;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.Connections.Domain.Services;

namespace S3BucketClient.Modules.Connections.Domain.Entities;

/// <summary>
/// One saved connection as it is kept in connections.json. Secrets are never part of it; the
/// computed members are derived from the stored ones and not written.
/// </summary>
public sealed class BucketConnection
{
    public BucketConnectionId Id { get; set; }
    public string Name { get; set; } = "";
    public StorageProvider Provider { get; set; }
    public string? ServiceUrl { get; set; }
    public string Region { get; set; } = "";
    public string BucketName { get; set; } = "";
    public string RootPrefix { get; set; } = "";
    public bool? ForcePathStyle { get; set; }
    public string? AccessKeyId { get; set; }
    public string? ProjectId { get; set; }
    public string? AzureAccountName { get; set; }
    public AzureAuthMode? AzureAuthMode { get; set; }
    public string? Host { get; set; }
    public int? Port { get; set; }
    public string? UserName { get; set; }
    public string? RootPath { get; set; }
    public SftpAuthMode? SftpAuthMode { get; set; }
    public string? PrivateKeyPath { get; set; }
    public bool? PrivateKeyHasPassphrase { get; set; }
    public FtpEncryption? FtpEncryption { get; set; }
    public bool? FtpPassiveMode { get; set; }
    public ConnectionEncryption? Encryption { get; set; }

    [JsonIgnore]
    public bool IsFileServer => FileServers.IsFileServer(Provider);

    [JsonIgnore]
    public bool IsAzure => StorageProviderPresets.IsAzure(Provider);

    [JsonIgnore]
    public AzureAuthMode EffectiveAzureAuthMode => AzureAuthMode ?? Contracts.AzureAuthMode.AccountKey;

    [JsonIgnore]
    public SftpAuthMode EffectiveSftpAuthMode => SftpAuthMode ?? Contracts.SftpAuthMode.Password;

    [JsonIgnore]
    public FtpEncryption EffectiveFtpEncryption => FtpEncryption ?? Contracts.FtpEncryption.Explicit;

    [JsonIgnore]
    public bool EffectiveForcePathStyle => ForcePathStyle ?? StorageProviderPresets.DefaultForcePathStyle(Provider);

    [JsonIgnore]
    public int EffectivePort => Port ?? FileServers.DefaultPort(Provider, EffectiveFtpEncryption);

    /// <summary>Whether a secret belongs in the store for this connection.</summary>
    [JsonIgnore]
    public bool HasSecret => Provider switch
    {
        StorageProvider.AzureBlobStorage => EffectiveAzureAuthMode != Contracts.AzureAuthMode.Default,
        StorageProvider.Sftp => EffectiveSftpAuthMode == Contracts.SftpAuthMode.Password || PrivateKeyHasPassphrase == true,
        StorageProvider.Ftp => !FileServers.IsAnonymousFtpUser(UserName),
        StorageProvider.WebDav => !string.IsNullOrWhiteSpace(UserName),
        _ => AccessKeyId is not null,
    };

    /// <summary>The endpoint shown in lists: a URL, or "aws:region" for Amazon's default endpoint.</summary>
    [JsonIgnore]
    public string EffectiveServiceUrl
    {
        get
        {
            if (Provider == StorageProvider.WebDav)
            {
                return ServiceUrl ?? "";
            }

            if (IsFileServer)
            {
                return StorageProviderPresets.FileServerAddress(
                    Provider, Host ?? "", EffectivePort, UserName, RootPath, EffectiveFtpEncryption);
            }

            if (IsAzure)
            {
                return StorageProviderPresets.ResolveAzureServiceUrl(ServiceUrl, AzureAccountName ?? "", EffectiveAzureAuthMode)
                       ?? "";
            }

            try
            {
                return StorageProviderPresets.ResolveServiceUrl(Provider, ServiceUrl, Region) ?? "aws:" + Region;
            }
            catch (InvalidOperationException)
            {
                return ServiceUrl ?? "";
            }
        }
    }
}
