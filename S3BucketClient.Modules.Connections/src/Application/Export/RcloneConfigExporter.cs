using System.Text;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.Connections.Domain.Services;
using S3BucketClient.Modules.Connections.Resources;
using S3BucketClient.Shared.Cryptography;

namespace S3BucketClient.Modules.Connections.Application.Export;

/// <summary>
/// Writes a resolved connection as rclone.conf sections: one remote for the storage and, for an
/// encrypted connection, a <c>crypt</c> remote over it. Passwords are obscured the way rclone
/// expects (obscured, not encrypted).
/// </summary>
public static class RcloneConfigExporter
{
    /// <exception cref="InvalidOperationException">An encrypted connection has no bucket or no password.</exception>
    public static string Export(string connectionName, BucketEndpoint endpoint)
    {
        var remote = RemoteName(string.IsNullOrWhiteSpace(connectionName) ? endpoint.ConnectionName : connectionName);
        var text = new StringBuilder();
        text.Append("# ").AppendLine(Strings.RcloneExportSensitive);
        text.Append("# ").AppendLine(Strings.RcloneExportNotEncrypted);
        text.AppendLine();
        text.Append('[').Append(remote).AppendLine("]");

        if (endpoint.Sftp is { } sftp)
        {
            Line(text, "type", "sftp");
            Line(text, "host", sftp.Host);
            Line(text, "port", sftp.Port.ToString(System.Globalization.CultureInfo.InvariantCulture));
            Line(text, "user", sftp.UserName);
            Line(text, "pass", Obscured(sftp.Password));
            Line(text, "key_file", sftp.PrivateKeyPath);
            Line(text, "key_file_pass", Obscured(sftp.PrivateKeyPassphrase));
        }
        else if (endpoint.Ftp is { } ftp)
        {
            Line(text, "type", "ftp");
            Line(text, "host", ftp.Host);
            Line(text, "port", ftp.Port.ToString(System.Globalization.CultureInfo.InvariantCulture));
            Line(text, "user", ftp.IsAnonymous ? "anonymous" : ftp.UserName);
            Line(text, "pass", Obscured(ftp.Password));
            Line(text, "tls", ftp.Encryption == FtpEncryption.Implicit ? "true" : null);
            Line(text, "explicit_tls", ftp.Encryption == FtpEncryption.Explicit ? "true" : null);
        }
        else if (endpoint.WebDav is { } webDav)
        {
            Line(text, "type", "webdav");
            Line(text, "url", webDav.Url.ToString());
            Line(text, "vendor", webDav.Url.AbsolutePath.Contains("/remote.php/", StringComparison.OrdinalIgnoreCase) ? "nextcloud" : "other");
            Line(text, "user", webDav.UserName);
            Line(text, "pass", Obscured(webDav.Password));
        }
        else if (endpoint.Azure is { } azure)
        {
            Line(text, "type", "azureblob");
            WriteAzure(text, endpoint, azure);
        }
        else
        {
            Line(text, "type", "s3");
            Line(text, "provider", endpoint.Provider switch
            {
                StorageProvider.AmazonS3 => "AWS",
                StorageProvider.MinIO => "Minio",
                StorageProvider.CloudflareR2 => "Cloudflare",
                StorageProvider.Wasabi => "Wasabi",
                StorageProvider.DigitalOceanSpaces => "DigitalOcean",
                StorageProvider.GoogleCloudStorage => "GCS",
                _ => "Other",
            });
            if (endpoint.AccessKeyId is null)
            {
                Line(text, "env_auth", "true");
            }

            Line(text, "access_key_id", endpoint.AccessKeyId);
            Line(text, "secret_access_key", endpoint.SecretAccessKey);
            Line(text, "region", endpoint.Region);
            Line(text, "endpoint", endpoint.ServiceUrl);
            if (endpoint.Provider != StorageProvider.AmazonS3 || endpoint.ForcePathStyle)
            {
                Line(text, "force_path_style", endpoint.ForcePathStyle ? "true" : "false");
            }
        }

        if (endpoint.Encryption is { } encryption)
        {
            text.AppendLine();
            WriteCrypt(text, remote, endpoint, encryption);
        }

        return text.ToString();
    }

    /// <summary>A remote name rclone accepts: letters, digits, '_', '-', '.'; anything else becomes '-'.</summary>
    public static string RemoteName(string name)
    {
        var chars = name.Trim().Select(c => char.IsAsciiLetterOrDigit(c) || c is '_' or '-' or '.' ? c : '-').ToArray();
        var remote = new string(chars).Trim('-', '.');
        return remote.Length == 0 ? "remote" : remote;
    }

    private static void WriteAzure(StringBuilder text, BucketEndpoint endpoint, AzureBlobOptions azure)
    {
        var account = azure.AccountName;
        var secret = azure.Secret;
        var serviceUrl = endpoint.ServiceUrl;
        switch (azure.AuthMode)
        {
            case AzureAuthMode.ConnectionString:
                var parts = (secret ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(part => part.Split('=', 2))
                    .Where(pair => pair.Length == 2)
                    .GroupBy(pair => pair[0], StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(group => group.Key, group => group.First()[1], StringComparer.OrdinalIgnoreCase);
                account = parts.GetValueOrDefault("AccountName") ?? account;
                secret = parts.GetValueOrDefault("AccountKey");
                serviceUrl = parts.GetValueOrDefault("BlobEndpoint") ?? serviceUrl;
                Line(text, "account", account);
                Line(text, "key", secret);
                break;
            case AzureAuthMode.SasToken:
                var baseUrl = (serviceUrl ?? StorageProviderPresets.ResolveAzureServiceUrl(null, account, azure.AuthMode) ?? "").TrimEnd('/');
                var container = endpoint.BucketName.Length == 0 ? "" : "/" + endpoint.BucketName;
                Line(text, "sas_url", $"{baseUrl}{container}?{(secret ?? "").TrimStart('?')}");
                return;
            case AzureAuthMode.Default:
                Line(text, "account", account);
                Line(text, "env_auth", "true");
                break;
            default:
                Line(text, "account", account);
                Line(text, "key", secret);
                break;
        }

        // A public endpoint is rclone's default; a local emulator is named as such.
        if (serviceUrl is not null && Uri.TryCreate(serviceUrl, UriKind.Absolute, out var uri) && uri.IsLoopback)
        {
            Line(text, "use_emulator", "true");
        }
    }

    private static void WriteCrypt(StringBuilder text, string remote, BucketEndpoint endpoint, EncryptionOptions encryption)
    {
        string path;
        if (endpoint.IsFileServer)
        {
            path = endpoint.Sftp?.RootPath ?? endpoint.Ftp?.RootPath ?? "";
        }
        else
        {
            if (endpoint.BucketName.Length == 0)
            {
                throw new InvalidOperationException(Strings.RcloneExportNeedsBucket);
            }

            path = endpoint.BucketName + "/" + endpoint.RootPrefix.Trim('/');
        }

        if (string.IsNullOrEmpty(encryption.Password) || (encryption.UsesSalt && string.IsNullOrEmpty(encryption.Salt)))
        {
            throw new InvalidOperationException(Strings.RcloneExportNeedsPassword);
        }

        text.Append('[').Append(remote).AppendLine("-crypt]");
        Line(text, "type", "crypt");
        Line(text, "remote", $"{remote}:{path.TrimEnd('/')}");
        Line(text, "filename_encryption", encryption.NameMode switch
        {
            EncryptionNameMode.Obfuscate => "obfuscate",
            EncryptionNameMode.Off => "off",
            _ => "standard",
        });
        Line(text, "filename_encoding", encryption.NameEncoding switch
        {
            EncryptionNameEncoding.Base64 => "base64",
            EncryptionNameEncoding.Base32768 => "base32768",
            _ => "base32",
        });
        Line(text, "directory_name_encryption", encryption.EncryptDirectoryNames ? "true" : "false");
        if (encryption.Suffix != EncryptionOptions.DefaultSuffix)
        {
            Line(text, "suffix", encryption.Suffix.Length == 0 ? "none" : encryption.Suffix);
        }

        Line(text, "password", RcloneObscure.Obscure(encryption.Password));
        Line(text, "password2", encryption.UsesSalt ? RcloneObscure.Obscure(encryption.Salt!) : null);
    }

    private static string? Obscured(string? secret) =>
        string.IsNullOrEmpty(secret) ? null : RcloneObscure.Obscure(secret);

    private static void Line(StringBuilder text, string key, string? value)
    {
        if (!string.IsNullOrEmpty(value))
        {
            text.Append(key).Append(" = ").AppendLine(value);
        }
    }
}
