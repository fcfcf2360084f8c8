using S3BucketClient.Modules.Connections.Contracts;

namespace S3BucketClient.Modules.Connections.Domain.Services;

/// <summary>
/// What each provider needs and how its endpoint is found: which fields apply, the default region
/// and path style, and the service URL derived from the region.
/// </summary>
public static class StorageProviderPresets
{
    public static bool IsFileServer(StorageProvider provider) => FileServers.IsFileServer(provider);

    public static bool IsAzure(StorageProvider provider) => provider == StorageProvider.AzureBlobStorage;

    /// <summary>Providers whose endpoint cannot be derived: the user has to type it.</summary>
    public static bool RequiresServiceUrl(StorageProvider provider) =>
        provider is StorageProvider.MinIO or StorageProvider.CloudflareR2 or StorageProvider.S3Compatible;

    public static string DefaultRegion(StorageProvider provider) => provider switch
    {
        StorageProvider.CloudflareR2 or StorageProvider.GoogleCloudStorage => "auto",
        StorageProvider.DigitalOceanSpaces => "nyc3",
        StorageProvider.BackblazeB2 => "us-west-004",
        StorageProvider.AzureBlobStorage or StorageProvider.Sftp or StorageProvider.Ftp or StorageProvider.WebDav => "",
        _ => "us-east-1",
    };

    /// <summary>"" for no prefix, otherwise the folder path with one trailing slash ("a/b/").</summary>
    public static string NormalizeRootPrefix(string? prefix)
    {
        var trimmed = (prefix ?? "").Trim().Replace('\\', '/').Trim('/');
        return trimmed.Length == 0 ? "" : trimmed + "/";
    }

    private static bool IsS3(StorageProvider provider) => !IsAzure(provider) && !IsFileServer(provider);

    public static bool UsesPathStyle(StorageProvider provider) =>
        IsS3(provider) && provider != StorageProvider.GoogleCloudStorage;

    public static bool UsesRegion(StorageProvider provider) =>
        IsS3(provider) && provider is not (StorageProvider.GoogleCloudStorage or StorageProvider.CloudflareR2);

    /// <summary>SFTP and FTP are reached by host and port; WebDAV by its URL.</summary>
    public static bool UsesHost(StorageProvider provider) =>
        provider is StorageProvider.Sftp or StorageProvider.Ftp;

    public static bool DefaultForcePathStyle(StorageProvider provider) =>
        provider is StorageProvider.MinIO or StorageProvider.S3Compatible;

    /// <summary>
    /// The S3 endpoint for a provider: a typed URL wins, known clouds derive it from the region,
    /// and plain AWS gives null (the SDK's own endpoint).
    /// </summary>
    /// <exception cref="InvalidOperationException">The provider needs a URL and none is given.</exception>
    public static string? ResolveServiceUrl(StorageProvider provider, string? serviceUrl, string region)
    {
        if (!string.IsNullOrWhiteSpace(serviceUrl))
        {
            return serviceUrl.Trim();
        }

        var effectiveRegion = string.IsNullOrWhiteSpace(region) ? DefaultRegion(provider) : region.Trim();
        return provider switch
        {
            StorageProvider.AmazonS3 => null,
            StorageProvider.Wasabi => $"https://s3.{effectiveRegion}.wasabisys.com",
            StorageProvider.DigitalOceanSpaces => $"https://{effectiveRegion}.digitaloceanspaces.com",
            StorageProvider.BackblazeB2 => $"https://s3.{effectiveRegion}.backblazeb2.com",
            StorageProvider.GoogleCloudStorage => "https://storage.googleapis.com",
            _ => throw new InvalidOperationException($"Provider {provider} requires a service URL."),
        };
    }

    /// <summary>
    /// The blob endpoint: a typed URL wins, else the account's public endpoint. Null when no account
    /// is known (a connection string brings its own endpoint).
    /// </summary>
    public static string? ResolveAzureServiceUrl(string? serviceUrl, string account, AzureAuthMode mode)
    {
        if (!string.IsNullOrWhiteSpace(serviceUrl))
        {
            return serviceUrl.Trim();
        }

        return string.IsNullOrWhiteSpace(account) ? null : $"https://{account.Trim()}.blob.core.windows.net";
    }

    /// <summary>The AccountName part of an Azure storage connection string, or null.</summary>
    public static string? AccountNameFromConnectionString(string? connectionString)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return null;
        }

        foreach (var part in connectionString.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var equals = part.IndexOf('=');
            if (equals <= 0)
            {
                continue;
            }

            var key = part[..equals].Trim();
            var value = part[(equals + 1)..].Trim();
            if (key.Equals("AccountName", StringComparison.OrdinalIgnoreCase) && value.Length > 0)
            {
                return value;
            }

            if (key.Equals("UseDevelopmentStorage", StringComparison.OrdinalIgnoreCase)
                && value.Equals("true", StringComparison.OrdinalIgnoreCase))
            {
                return "devstoreaccount1";
            }
        }

        return null;
    }

    /// <summary>Azure storage account names: 3 to 24 lowercase letters and digits.</summary>
    public static bool IsValidAzureAccountName(string name) =>
        name.Length is >= 3 and <= 24 && name.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9');

    public static bool IsValidWebDavUrl(string url) =>
        Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
        && uri.Host.Length > 0;

    /// <summary>A DNS name or an IP address, without scheme, port or path.</summary>
    public static bool IsValidHost(string host) =>
        Uri.CheckHostName(host.Trim()) != UriHostNameType.Unknown;

    /// <summary>A readable address such as <c>sftp://user@host:22/path</c>.</summary>
    public static string FileServerAddress(
        StorageProvider provider,
        string host,
        int port,
        string? userName,
        string? rootPath,
        FtpEncryption encryption)
    {
        var scheme = provider switch
        {
            StorageProvider.Sftp => "sftp",
            StorageProvider.Ftp => encryption == FtpEncryption.None ? "ftp" : "ftps",
            _ => "https",
        };
        var user = string.IsNullOrWhiteSpace(userName) ? "" : userName.Trim() + "@";
        var hostPart = host.Contains(':') && !host.StartsWith('[') ? $"[{host}]" : host;
        var root = FileServers.NormalizeRootPath(rootPath);
        var path = root.Length == 0 ? "" : root.StartsWith('/') ? root : "/~/" + root;
        return $"{scheme}://{user}{hostPart}:{port}{path}";
    }
}
