using System.Security.Cryptography;
using System.Text;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.FileSystem.Application;
using S3BucketClient.Modules.FileSystem.Application.Abstractions;
using S3BucketClient.Shared.Persistence;

namespace S3BucketClient.Modules.FileSystem.Infrastructure.Cache;

/// <summary>
/// Creates a per-endpoint disk cache under the configured directory, scoped by a stable hash of the endpoint location so
/// same-named buckets on different accounts never share cache entries.
/// </summary>
public sealed class DiskContentCacheFactory : IContentCacheFactory
{
    /// <summary>0x100000.</summary>
    private const long BytesPerMegabyte = 1024L * 1024L;

    private readonly FileSystemOptions _options;

    /// <summary>Stores the configuration options.</summary>
    public DiskContentCacheFactory(FileSystemOptions options)
    {
        _options = options;
    }

    /// <inheritdoc />
    public IContentCache Create(BucketEndpoint endpoint)
    {
        // An empty or whitespace-only setting falls back to the application cache directory.
        string rootDirectory = string.IsNullOrWhiteSpace(_options.CacheDirectory) ? AppPaths.CacheDirectory : _options.CacheDirectory;
        // Megabytes are converted to bytes in long arithmetic. The default 2048 gives 2048 *
        // 1048576 = 2,147,483,648 bytes.
        return new DiskContentCache(Path.Combine(rootDirectory, ScopeName(endpoint)), _options.MaxCacheSizeMegabytes * BytesPerMegabyte);
    }

    /// <summary>Gets a unique, filesystem-safe folder name for the endpoint.</summary>
    internal static string ScopeName(BucketEndpoint endpoint)
    {
        // Sftp is matched before Ftp and WebDav, and anything else is treated as a bucket. A null
        // ServiceUrl becomes "aws:" plus the region, so the same bucket name in two regions hashes
        // differently.
        string identity = endpoint switch
        {
            { Sftp: { } sftp } => $"sftp://{sftp.UserName}@{sftp.Host}:{sftp.Port}|{sftp.RootPath}",
            { Ftp: { } ftp } => $"ftp://{ftp.UserName}@{ftp.Host}:{ftp.Port}|{ftp.RootPath}",
            { WebDav: { } webDav } => $"webdav:{webDav.Url}|{webDav.UserName}",
            _ => $"{endpoint.ServiceUrl ?? "aws:" + endpoint.Region}|{endpoint.BucketName}|{endpoint.RootPrefix}",
        };
        // Cached plaintext must not outlive a switch to different encryption settings.
        if (endpoint.Encryption is { } encryption)
            identity += $"|crypt:{encryption.NameMode}:{encryption.NameEncoding}:{encryption.EncryptDirectoryNames}:{encryption.Suffix}";
        // The first 12 hex characters are 48 bits of a SHA-256 over the UTF-8 identity. Endpoints
        // with the same label still get separate folders because any change in the identity string
        // changes the hash.
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity)))[..12].ToLowerInvariant();
        // Colons are turned into hyphens first so they survive as separators rather than becoming
        // underscores.
        string source = endpoint.IsFileServer ? FileServers.Describe(endpoint).Replace(':', '-') : endpoint.BucketName;
        // The label only makes the folder recognisable, and the hash keeps it unique. Anything
        // other than an ASCII letter, digit, hyphen or dot becomes an underscore, so "my bucket"
        // becomes "my_bucket".
        string label = new(source.Select(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '.' ? c : '_').ToArray());
        return $"{label}-{hash}";
    }
}
