/*
 * Reads an rclone INI configuration and turns its sections into import candidates: S3 remotes,
 * SFTP, FTP and WebDAV file servers, and crypt remotes layered over one of those.
 * ScanDefaultLocations builds a ranked list of paths, reads the first that exists and passes its
 * text to ScanFile, which parses it with IniDocument and sends each section to CryptCandidate or
 * Candidate. Candidate tries FileServerCandidate before handling type s3, and CryptCandidate
 * reuses Candidate on the backing section before overlaying name, path and encryption settings.
 * Problems with a single remote are added to a shared warnings list, and sections of unsupported
 * types are counted into one pluralised warning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using S3BucketClient.Modules.Connections.Application.Import;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.Connections.Resources;
using S3BucketClient.Shared.Cryptography;
using S3BucketClient.Shared.Modularity;

namespace S3BucketClient.Modules.Connections.Infrastructure.Import;

/// <summary>
/// Imports remotes from an rclone configuration file. The file is taken from
/// <c>RCLONE_CONFIG</c> or, failing that, from the first of rclone's default locations
/// that exists.
/// </summary>
internal sealed class RcloneImportSource : IConnectionImportSource
{
    /// <summary>
    /// Any occurrence of this marker means the whole file is encrypted, so CanRead and ScanFile
    /// both stop before parsing it.
    /// </summary>
    private const string EncryptedMarker = "RCLONE_ENCRYPT_V0:";

    /// <inheritdoc />
    public ImportSourceKind Kind => ImportSourceKind.Rclone;

    /// <inheritdoc />
    public ImportScan ScanDefaultLocations(ImportLocations locations)
    {
        // The order of this list is the priority: RCLONE_CONFIG first, then the Windows roaming
        // folder, the XDG config folder, ~/.config and finally ~/.rclone.conf.
        var candidates = new List<string>();

        var fromEnvironment = locations.GetEnvironmentVariable("RCLONE_CONFIG");
        if (!string.IsNullOrEmpty(fromEnvironment))
        {
            // The null-forgiving operator is sound because IsNullOrEmpty has just ruled out null.
            candidates.Add(fromEnvironment!);
        }

        if (OperatingSystem.IsWindows())
        {
            candidates.Add(Path.Combine(locations.RoamingAppData, "rclone", "rclone.conf"));
        }

        candidates.Add(Path.Combine(locations.XdgConfigHome, "rclone", "rclone.conf"));
        candidates.Add(Path.Combine(locations.Home, ".config", "rclone", "rclone.conf"));
        candidates.Add(Path.Combine(locations.Home, ".rclone.conf"));

        // Duplicates are removed case-insensitively, keeping the first occurrence, so the same
        // file reached through two base folders is listed only once.
        candidates = new List<string>(candidates.Distinct(StringComparer.OrdinalIgnoreCase));

        // Only the first existing file is read; any later file that also exists is ignored.
        var existing = candidates.FirstOrDefault(File.Exists);
        if (existing is null)
        {
            // With no file found, the result still lists every searched path, with no files,
            // candidates or warnings.
            return new ImportScan(Kind, candidates, Array.Empty<string>(), Array.Empty<ImportCandidate>(), Array.Empty<string>());
        }

        // ScanFile reports only the file it read as searched, so the with-expression puts back the
        // full list of paths that were tried.
        return ScanFile(existing, File.ReadAllText(existing)) with { SearchedPaths = candidates };
    }

    /// <inheritdoc />
    public bool CanRead(string path, string content)
    {
        // An encrypted file is accepted without parsing so that ScanFile can report it as
        // encrypted.
        if (content.Contains(EncryptedMarker, StringComparison.Ordinal))
        {
            return true;
        }

        var document = IniDocument.Parse(content);
        // Otherwise the file is recognised when at least one section has a type key, even if no
        // section has a supported type.
        return document.Sections.Any(section => section.Get("type") is not null);
    }

    /// <inheritdoc />
    public ImportScan ScanFile(string path, string content)
    {
        // No remotes can be read from an encrypted file, so the result carries only the encryption
        // warning.
        if (content.Contains(EncryptedMarker, StringComparison.Ordinal))
        {
            return new ImportScan(
                Kind,
                new[] { path },
                new[] { path },
                Array.Empty<ImportCandidate>(),
                new[] { Strings.RcloneEncrypted });
        }

        var candidates = new List<ImportCandidate>();
        var warnings = new List<string>();
        // Counts sections of unsupported types; Candidate increments it through its ref parameter.
        var skipped = 0;
        var document = IniDocument.Parse(content);

        foreach (var remote in document.Sections)
        {
            if (string.Equals(remote.Get("type"), "crypt", StringComparison.OrdinalIgnoreCase))
            {
                var encrypted = CryptCandidate(path, remote, document, warnings);
                if (encrypted is not null)
                {
                    candidates.Add(encrypted);
                }

                // Skipping Candidate here keeps crypt sections from being counted as an
                // unsupported type.
                continue;
            }

            var candidate = Candidate(path, remote, warnings, ref skipped);
            if (candidate is not null)
            {
                candidates.Add(candidate);
            }
        }

        // One summary warning is added rather than one per section, with Plural.Format choosing
        // among three wording forms by count.
        if (skipped > 0)
        {
            warnings.Add(Plural.Format(
                skipped,
                Strings.RcloneSkipped_One,
                Strings.RcloneSkipped_Few,
                Strings.RcloneSkipped_Many));
        }

        return new ImportScan(Kind, new[] { path }, new[] { path }, candidates, warnings);
    }

    /// <summary>
    /// Builds a candidate for an <c>rclone crypt</c> remote, combining its endpoint and its
    /// client-side encryption.
    /// </summary>
    private ImportCandidate? CryptCandidate(
        string path, IniSection remote, IniDocument document, List<string> warnings)
    {
        // The remote value has the form base:path and is split at the first colon; for example
        // "store:bucket/dir" gives base "store" and path "bucket/dir". A missing colon or one at
        // index 0 leaves the base null, which is refused below.
        var inner = remote.Get("remote");
        var colon = inner?.IndexOf(':') ?? -1;
        var baseName = colon > 0 ? inner![..colon] : null;
        var innerPath = colon > 0 ? inner![(colon + 1)..].Trim().Replace('\\', '/') : "";

        // The backing section is matched by exact, case-sensitive name.
        var backing = baseName is null
            ? null
            : document.Sections.FirstOrDefault(section => string.Equals(section.Name, baseName, StringComparison.Ordinal));

        // A missing backing section and a crypt layered on another crypt are both refused.
        if (backing is null || string.Equals(backing.Get("type"), "crypt", StringComparison.OrdinalIgnoreCase))
        {
            warnings.Add(string.Format(Strings.RcloneCryptUnsupportedRemote, remote.Name, inner ?? ""));
            return null;
        }

        // This local counter is discarded, so an unsupported backing type surfaces as the crypt
        // warning below instead of adding to the file's skip count.
        var skipped = 0;
        var endpoint = Candidate(path, backing, warnings, ref skipped);
        if (endpoint is null)
        {
            warnings.Add(string.Format(Strings.RcloneCryptUnsupportedRemote, remote.Name, inner ?? ""));
            return null;
        }

        string? password = null;
        string? salt = null;
        try
        {
            // Both values are stored obscured; if either fails to reveal, both are cleared and the
            // remote is still imported without a password.
            password = remote.Get("password") is { } obscuredPassword ? RcloneObscure.Reveal(obscuredPassword) : null;
            salt = remote.Get("password2") is { } obscuredSalt ? RcloneObscure.Reveal(obscuredSalt) : null;
        }
        catch (RcloneCryptException)
        {
            // A password that will not reveal is a credential this import cannot use.
            warnings.Add(string.Format(Strings.RcloneCryptBadPassword, remote.Name));
            password = null;
            salt = null;
        }

        // A missing setting defaults to standard, while an unrecognised value becomes null and
        // refuses the remote below; filename_encoding follows the same rule with base32 as its
        // default.
        var nameMode = remote.Get("filename_encryption")?.ToLowerInvariant() switch
        {
            "standard" or null => (EncryptionNameMode?)EncryptionNameMode.Standard,
            "obfuscate" => EncryptionNameMode.Obfuscate,
            "off" => EncryptionNameMode.Off,
            _ => null
        };
        var nameEncoding = remote.Get("filename_encoding")?.ToLowerInvariant() switch
        {
            "base32" or null => (EncryptionNameEncoding?)EncryptionNameEncoding.Base32,
            "base64" => EncryptionNameEncoding.Base64,
            "base32768" => EncryptionNameEncoding.Base32768,
            _ => null
        };

        // `no_data_encryption=true` stores content without a key. That is not a state this
        // application can produce or verify, so the remote is refused rather than imported as
        // something it is not.
        if (nameMode is null || nameEncoding is null || string.Equals(remote.Get("no_data_encryption"), "true", StringComparison.OrdinalIgnoreCase))
        {
            warnings.Add(string.Format(Strings.RcloneCryptUnsupportedOptions, remote.Name));
            return null;
        }

        // Directory names count as encrypted unless the setting is exactly "false", and an empty
        // suffix is treated as absent.
        var encryption = new ImportedEncryption(
            nameMode.Value,
            nameEncoding.Value,
            string.Equals(remote.Get("directory_name_encryption"), "false", StringComparison.OrdinalIgnoreCase) is false,
            password,
            salt,
            remote.Values.TryGetValue("suffix", out var suffix) && suffix.Length > 0 ? suffix : null);

        // The missing-password note takes precedence over any note from the backing remote.
        var note = password is null ? Strings.RcloneCryptNoPassword : endpoint.Note;

        // A WebDAV remote addresses its folder through the URL, so the crypt path extends the
        // service URL there. Other file servers take the crypt path as their root path.
        if (endpoint.Server is { } server)
        {
            var rootPath = endpoint.Provider == StorageProvider.WebDav ? null : innerPath.Length == 0 ? server.RootPath : innerPath;
            var serviceUrl = endpoint is { Provider: StorageProvider.WebDav, } && innerPath.Length > 0
                ? endpoint.ServiceUrl.TrimEnd('/') + "/" + innerPath.Trim('/') + "/"
                : endpoint.ServiceUrl;
            return endpoint with { Name = remote.Name, ServiceUrl = serviceUrl, Server = server with { RootPath = rootPath }, Encryption = encryption, Note = note };
        }

        // For object storage the first segment is the bucket and the rest the prefix:
        // "bucket/dir/sub" gives bucket "bucket" and prefix "dir/sub", and "bucket" alone gives no
        // prefix.
        var bareInner = innerPath.Trim('/');
        var slash = bareInner.IndexOf('/');
        if (bareInner.Length == 0)
        {
            // An object-storage remote needs a bucket at the start of the crypt path.
            warnings.Add(string.Format(Strings.RcloneCryptNeedsBucket, remote.Name));
            return null;
        }

        return endpoint with
        {
            Name = remote.Name,
            BucketName = slash < 0 ? bareInner : bareInner[..slash],
            RootPrefix = slash < 0 ? null : bareInner[(slash + 1)..],
            Encryption = encryption,
            Note = note
        };
    }

    /// <summary>
    /// Returns a file-server candidate when the section is one, null for a file server that was
    /// refused, and null after counting a skip for any type other than s3.
    /// </summary>
    private ImportCandidate? Candidate(string path, IniSection remote, List<string> warnings, ref int skipped)
    {
        var server = FileServerCandidate(path, remote, warnings);
        if (server is not null)
        {
            return server;
        }

        var type = remote.Get("type")?.ToLowerInvariant();
        // FileServerCandidate has already warned about these, so they are not also counted as
        // skipped.
        if (type is "sftp" or "ftp" or "webdav")
        {
            return null;
        }

        if (!string.Equals(remote.Get("type"), "s3", StringComparison.OrdinalIgnoreCase))
        {
            skipped++;
            return null;
        }

        var providerHint = ProviderHint(remote.Get("provider"));
        var endpoint = remote.Get("endpoint");
        // These three hints need an explicit endpoint; other hints, or no hint, go to
        // EndpointClassifier without one.
        if (endpoint is null && (providerHint is StorageProvider.MinIO or StorageProvider.CloudflareR2 or StorageProvider.S3Compatible))
        {
            warnings.Add(string.Format(Strings.RcloneNoEndpoint, remote.Name));
            return null;
        }

        var classified = EndpointClassifier.Classify(endpoint, remote.Get("region"), providerHint, true);

        var accessKey = remote.Get("access_key_id");
        var secretAccessKey = remote.Get("secret_access_key");
        var envAuth = string.Equals(remote.Get("env_auth"), "true", StringComparison.OrdinalIgnoreCase);

        // A remote with neither keys nor env_auth is still imported, with a warning that it will
        // be anonymous.
        if (accessKey is null && !envAuth)
        {
            warnings.Add(string.Format(Strings.RcloneAnonymous, remote.Name));
        }

        // force_path_style maps "true" and "false" to a flag; any other value or a missing key
        // leaves it unset.
        var pathStyle = remote.Get("force_path_style");

        // The secret is carried only when an access key is present, so a stray secret on its own
        // is dropped.
        return new ImportCandidate(
            Kind,
            path,
            remote.Name,
            classified.Provider,
            classified.ServiceUrl,
            classified.Region,
            string.Empty,
            null,
            pathStyle is null ? null
                : pathStyle.Equals("true", StringComparison.OrdinalIgnoreCase) ? true
                : pathStyle.Equals("false", StringComparison.OrdinalIgnoreCase) ? false
                : (bool?)null,
            accessKey,
            accessKey is null ? null : secretAccessKey);
    }

    /// <summary>
    /// Builds a candidate for an rclone <c>sftp</c>, <c>ftp</c> or <c>webdav</c> remote.
    /// </summary>
    /// <remarks>
    /// The obscured password is not revealed; the candidate carries a note about it instead.
    /// </remarks>
    private ImportCandidate? FileServerCandidate(string path, IniSection remote, List<string> warnings)
    {
        // Other types return null so that Candidate can go on to try them as S3.
        var type = remote.Get("type")?.ToLowerInvariant();
        if (type is not ("sftp" or "ftp" or "webdav"))
        {
            return null;
        }

        // The password note may be replaced below by a key-related note for SFTP.
        var note = remote.Get("pass") is not null ? Strings.RclonePasswordObscured : null;

        if (type == "webdav")
        {
            var url = remote.Get("url");
            // The URL must parse as absolute; otherwise the remote is refused with a warning.
            if (url is null || !Uri.TryCreate(url, UriKind.Absolute, out _))
            {
                warnings.Add(string.Format(Strings.RcloneNoUrl, remote.Name));
                return null;
            }

            var user = remote.Get("user");
            return new ImportCandidate(
                Kind,
                path,
                remote.Name,
                StorageProvider.WebDav,
                url,
                null,
                "",
                null,
                null,
                null,
                null,
                note)
            {
                Server = new ImportedServer(Host: "", Port: null, UserName: user ?? "", RootPath: "")
            };
        }

        var host = remote.Get("host");
        if (host is null)
        {
            warnings.Add(string.Format(Strings.RcloneNoHost, remote.Name));
            return null;
        }

        // A port that does not parse or is not positive leaves the port unset.
        var port = int.TryParse(remote.Get("port"), out var parsed) && parsed > 0 ? (int?)parsed : null;
        // Where user is missing, the SFTP and FTP candidates fall back to the current
        // operating-system user name.
        var username = remote.Get("user");

        if (type == "sftp")
        {
            var keyFile = remote.Get("key_file");
            // Either key setting selects private-key authentication; an inline key without a file
            // gets the inline-key note, and a key with a passphrase gets the passphrase note
            // instead of the password note.
            var usesKey = keyFile is not null || remote.Get("key_pem") is not null;
            if (remote.Get("key_pem") is not null && keyFile is null)
            {
                note = Strings.RcloneInlineKey;
            }
            else if (usesKey && remote.Get("key_file_pass") is not null)
            {
                note = Strings.RclonePassphraseObscured;
            }

            return new ImportCandidate(
                Kind,
                path,
                remote.Name,
                StorageProvider.Sftp,
                null,
                null,
                "",
                null,
                null,
                null,
                null,
                note)
            {
                Server = new ImportedServer(
                    Host: host,
                    Port: port,
                    UserName: username ?? Environment.UserName,
                    RootPath: "",
                    SftpAuthMode: usesKey ? SftpAuthMode.PrivateKey : SftpAuthMode.Password,
                    PrivateKeyPath: keyFile)
            };
        }

        // `explicit_tls` negotiates with AUTH; `tls` speaks implicit FTPS. A remote that sets
        // neither is plain FTP.
        var implicitTls = string.Equals(remote.Get("tls"), "true", StringComparison.OrdinalIgnoreCase);
        var explicitTls = string.Equals(remote.Get("explicit_tls"), "true", StringComparison.OrdinalIgnoreCase);
        // When both tls and explicit_tls are true, implicit FTPS wins.
        var encryption = implicitTls
            ? FtpEncryption.Implicit
            : explicitTls ? FtpEncryption.Explicit : FtpEncryption.None;

        return new ImportCandidate(
            Kind,
            path,
            remote.Name,
            StorageProvider.Ftp,
            null,
            null,
            "",
            null,
            null,
            null,
            null,
            note)
        {
            Server = new ImportedServer(
                Host: host,
                Port: port,
                UserName: username ?? Environment.UserName,
                RootPath: "",
                Encryption: encryption)
        };
    }

    /// <summary>
    /// Maps rclone's provider names case-insensitively; any unrecognised non-null name becomes
    /// S3Compatible, which then needs an explicit endpoint in Candidate.
    /// </summary>
    private static StorageProvider? ProviderHint(string? provider)
    {
        return provider?.ToLowerInvariant() switch
        {
            null => null,
            "aws" => StorageProvider.AmazonS3,
            "minio" => StorageProvider.MinIO,
            "cloudflare" => StorageProvider.CloudflareR2,
            "wasabi" => StorageProvider.Wasabi,
            "digitalocean" => StorageProvider.DigitalOceanSpaces,
            "gcs" => StorageProvider.GoogleCloudStorage,
            _ => StorageProvider.S3Compatible
        };
    }
}
