/*
 * Wraps connection-setting enums in records that the connection form can show as pick lists. Each
 * record has a static All list, a DisplayName taken from fixed text or resource strings, and a
 * ToString that returns that name so plain list controls display it. The provider list adds two
 * non-selectable header rows, one for object storage and one for file servers, and uses
 * FileServers.IsFileServer to split the enum between them. The WebDAV preset record also gives an
 * example URL and help text, and can guess a preset from a typed URL.
 */
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.Connections.Resources;

namespace S3BucketClient.Modules.Connections.UI.ViewModels;

public sealed record StorageProviderOption(StorageProvider Provider)
{
    /// <summary>
    /// Built once, when the type is first used. It includes header rows, so consumers must check
    /// IsSelectable before treating an entry as a choice.
    /// </summary>
    public static IReadOnlyList<StorageProviderOption> All { get; } = Build();

    /// <summary>
    /// A non-null value makes this a group header row, and DisplayName shows this text instead of
    /// the provider name.
    /// </summary>
    public string? HeaderText { get; init; }

    public bool IsHeader => HeaderText is not null;

    public bool IsSelectable => !IsHeader;

    public string DisplayName => HeaderText ?? DisplayNameOf(Provider);

    /// <summary>
    /// Any enum value not listed here falls back to the custom-provider resource string.
    /// </summary>
    public static string DisplayNameOf(StorageProvider provider) => provider switch
    {
        StorageProvider.AmazonS3 => "Amazon S3",
        StorageProvider.MinIO => "MinIO",
        StorageProvider.CloudflareR2 => "Cloudflare R2",
        StorageProvider.Wasabi => "Wasabi",
        StorageProvider.BackblazeB2 => "Backblaze B2",
        StorageProvider.DigitalOceanSpaces => "DigitalOcean Spaces",
        StorageProvider.GoogleCloudStorage => "Google Cloud Storage",
        StorageProvider.AzureBlobStorage => "Azure Blob Storage",
        StorageProvider.Sftp => "SFTP",
        StorageProvider.Ftp => "FTP / FTPS",
        StorageProvider.WebDav => "WebDAV",
        _ => Strings.ProviderCustom
    };

    public override string ToString() => DisplayName;

    /// <summary>
    /// The result runs: object-storage header, every non-file-server provider in enum value order,
    /// file-servers header, then every file-server provider in the same order.
    /// </summary>
    private static List<StorageProviderOption> Build()
    {
        var all = Enum.GetValues<StorageProvider>();
        var options = new List<StorageProviderOption>
        {
            new(StorageProvider.AmazonS3) { HeaderText = Strings.ProviderGroupObjectStorage }
        };

        options.AddRange(all
            .Where(p => !FileServers.IsFileServer(p))
            .Select(provider => new StorageProviderOption(provider)));

        options.Add(new StorageProviderOption(StorageProvider.Sftp) { HeaderText = Strings.ProviderGroupFileServers });

        options.AddRange(all
            .Where(FileServers.IsFileServer)
            .Select(provider => new StorageProviderOption(provider)));

        return options;
    }
}

public sealed record AzureAuthModeOption(AzureAuthMode Mode)
{
    public static IReadOnlyList<AzureAuthModeOption> All { get; } = Enum.GetValues<AzureAuthMode>()
        .Select(mode => new AzureAuthModeOption(mode))
        .ToList();

    public string DisplayName => Mode switch
    {
        AzureAuthMode.AccountKey => Strings.AzureAuthAccountKey,
        AzureAuthMode.SasToken => Strings.AzureAuthSas,
        AzureAuthMode.ConnectionString => Strings.AzureAuthConnectionString,
        _ => Strings.AzureAuthDefault
    };

    public override string ToString() => DisplayName;
}

public sealed record SftpAuthModeOption(SftpAuthMode Mode)
{
    public static IReadOnlyList<SftpAuthModeOption> All { get; } = Enum.GetValues<SftpAuthMode>()
        .Select(mode => new SftpAuthModeOption(mode))
        .ToList();

    /// <summary>
    /// Any mode other than PrivateKey gets the password label.
    /// </summary>
    public string DisplayName => Mode == SftpAuthMode.PrivateKey
        ? Strings.SftpAuthPrivateKey
        : Strings.SftpAuthPassword;

    public override string ToString() => DisplayName;
}

public sealed record FtpEncryptionOption(FtpEncryption Encryption)
{
    /// <summary>
    /// The order is set by hand, unlike the enum-ordered lists, so Explicit comes first.
    /// </summary>
    public static IReadOnlyList<FtpEncryptionOption> All { get; } = new[]
    {
        new FtpEncryptionOption(FtpEncryption.Explicit),
        new FtpEncryptionOption(FtpEncryption.Implicit),
        new FtpEncryptionOption(FtpEncryption.None)
    };

    public string DisplayName => Encryption switch
    {
        FtpEncryption.Explicit => Strings.FtpEncryptionExplicit,
        FtpEncryption.Implicit => Strings.FtpEncryptionImplicit,
        _ => Strings.FtpEncryptionNone
    };

    public override string ToString() => DisplayName;
}

public sealed record WebDavPresetOption(WebDavPreset Preset)
{
    public static IReadOnlyList<WebDavPresetOption> All { get; } = Enum.GetValues<WebDavPreset>()
        .Select(preset => new WebDavPresetOption(preset))
        .ToList();

    public string DisplayName => Preset switch
    {
        WebDavPreset.Nextcloud => "Nextcloud",
        WebDavPreset.OwnCloud => "ownCloud",
        WebDavPreset.Synology => "Synology",
        _ => Strings.WebDavPresetGeneric
    };

    public string UrlPattern => Preset switch
    {
        WebDavPreset.Nextcloud => "https://cloud.example.com/remote.php/dav/files/USER/",
        WebDavPreset.OwnCloud => "https://cloud.example.com/remote.php/dav/files/USER/",
        WebDavPreset.Synology => "https://nas.example.com:5006/",
        _ => "https://dav.example.com/files/"
    };

    public string Help => Preset switch
    {
        WebDavPreset.Nextcloud => Strings.WebDavHelpNextcloud,
        WebDavPreset.OwnCloud => Strings.WebDavHelpOwnCloud,
        WebDavPreset.Synology => Strings.WebDavHelpSynology,
        _ => Strings.WebDavHelpGeneric
    };

    /// <summary>
    /// The checks run in this order, and the first match wins. A URL containing a remote.php DAV
    /// path is reported as Nextcloud, so the ownCloud pattern above is detected as Nextcloud and
    /// OwnCloud is never returned.
    /// </summary>
    public static WebDavPreset Detect(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return WebDavPreset.Generic;
        }

        if (url.Contains("/remote.php/dav/", StringComparison.OrdinalIgnoreCase) ||
            url.Contains("/remote.php/webdav", StringComparison.OrdinalIgnoreCase))
        {
            return WebDavPreset.Nextcloud;
        }

        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Port is 5005 or 5006)
        {
            return WebDavPreset.Synology;
        }

        return WebDavPreset.Generic;
    }
}
