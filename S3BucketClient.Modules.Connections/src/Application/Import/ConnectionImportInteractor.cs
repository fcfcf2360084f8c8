using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using S3BucketClient.Modules.Connections.Application.DTO;
using S3BucketClient.Modules.Connections.Application.Interactors;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.Connections.Domain.Entities;
using S3BucketClient.Modules.Connections.Domain.Services;
using S3BucketClient.Modules.Connections.Resources;

namespace S3BucketClient.Modules.Connections.Application.Import;

/// <summary>
/// Finds connections saved in other S3 applications and saves chosen ones into this app. Nothing is
/// written until the caller asks: scanning only reads, importing only works on what the caller
/// hands back.
/// </summary>
public sealed class ConnectionImportInteractor
{
    private readonly BucketConnectionsInteractor _connections;
    private readonly IReadOnlyList<IConnectionImportSource> _sources;
    private readonly ImportLocations _locations;

    public ConnectionImportInteractor(
        BucketConnectionsInteractor connections,
        IEnumerable<IConnectionImportSource> sources,
        ImportLocations locations)
    {
        _connections = connections;
        // Copied once so every scan sees the same sources in the same order, even if the injected
        // sequence would be built again on each enumeration.
        _sources = sources.ToList();
        _locations = locations;
    }

    /// <summary>Every known application, read from its default location.</summary>
    public async Task<IReadOnlyList<ImportScan>> ScanDefaultLocationsAsync(CancellationToken cancellationToken)
    {
        // The sources read files synchronously, so the work runs off the caller's thread. The
        // token only stops it before it starts, not partway through a source.
        List<ImportScan> scans = await Task.Run(
            () => _sources.Select(SafeScanDefault).ToList(),
            cancellationToken);
        // Existing connections are loaded once, after all sources have been read, so every scan is
        // compared against the same snapshot.
        return await MarkExistingAsync(scans, cancellationToken);
    }

    /// <summary>
    /// One chosen file. The source is picked from the file itself; when more than one source could
    /// read it, FileZilla, Cyberduck, S3 Browser and rclone are tried in that order before the rest.
    /// </summary>
    public async Task<ImportScan> ScanFileAsync(string path, CancellationToken cancellationToken)
    {
        string content = await File.ReadAllTextAsync(path, cancellationToken);
        // OrderBy is stable, so sources of the same rank keep their registration order. The first
        // source whose CanRead accepts the file wins. If none accepts it, the caller gets an
        // InvalidOperationException with a readable message.
        IConnectionImportSource source = _sources
                                             .OrderBy(s => s.Kind switch
                                             {
                                                 ImportSourceKind.FileZilla => 0,
                                                 ImportSourceKind.Cyberduck => 1,
                                                 ImportSourceKind.S3Browser => 2,
                                                 ImportSourceKind.Rclone => 3,
                                                 _ => 4
                                             })
                                             .FirstOrDefault(s => s.CanRead(path, content))
                                         ?? throw new InvalidOperationException(Strings.NotAnImportFile);

        ImportScan scan = source.ScanFile(path, content);
        return (await MarkExistingAsync([scan], cancellationToken))[0];
    }

    /// <summary>
    /// Saves the chosen candidates. One that cannot be saved is reported and skipped; the others
    /// still import. Names are made unique so nothing already configured is overwritten.
    /// </summary>
    public async Task<ImportResult> ImportAsync(
        IEnumerable<ImportCandidate> candidates,
        CancellationToken cancellationToken)
    {
        List<ImportCandidate> imported = [];
        List<ImportFailure> failures = [];
        IReadOnlyList<BucketConnection> existing =
            await _connections.GetAllAsync(cancellationToken);
        // Case-insensitive, so "Prod" and "prod" count as the same name.
        HashSet<string> takenNames = existing
                                    .Select(connection => connection.Name)
                                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (ImportCandidate candidate in candidates)
        {
            // Checked against names saved earlier in this batch too, so two candidates called
            // "Prod" become "Prod" and "Prod (2)".
            string name = UniqueName(candidate.Name, takenNames);
            BucketConnectionDraft draft = new(
                Id: null,
                Name: name,
                Provider: candidate.Provider,
                ServiceUrl: candidate.ServiceUrl,
                Region: candidate.Region,
                BucketName: candidate.BucketName,
                RootPrefix: candidate.RootPrefix,
                ForcePathStyle: candidate.ForcePathStyle,
                AccessKeyId: candidate.AccessKeyId,
                PlainSecretAccessKey: candidate.SecretAccessKey);

            // A file-server candidate replaces the whole draft. Region, bucket, prefix and key id
            // are blanked so no S3 values carry over, and the secret is kept as the server
            // password.
            if (candidate.Server is { } server)
            {
                draft = new BucketConnectionDraft(
                    Id: null,
                    Name: name,
                    Provider: candidate.Provider,
                    ServiceUrl: candidate.ServiceUrl,
                    Region: null,
                    BucketName: "",
                    RootPrefix: null,
                    ForcePathStyle: null,
                    AccessKeyId: null,
                    PlainSecretAccessKey: candidate.SecretAccessKey)
                {
                    Host = server.Host,
                    Port = server.Port,
                    UserName = server.UserName,
                    RootPath = server.RootPath,
                    SftpAuthMode = server.SftpAuthMode,
                    PrivateKeyPath = server.PrivateKeyPath,
                    FtpEncryption = server.Encryption,
                    FtpPassiveMode = server.PassiveMode
                };
            }

            // The crypt layer is added to whichever draft was built above.
            if (candidate.Encryption is { } encryption)
            {
                draft = draft with
                {
                    Encryption = new EncryptionDraft(
                        encryption.NameMode,
                        encryption.NameEncoding,
                        encryption.EncryptDirectoryNames,
                        encryption.Password,
                        encryption.Salt,
                        UsesSalt: !string.IsNullOrEmpty(encryption.Salt),
                        RememberPassword: !string.IsNullOrEmpty(encryption.Password),
                        ClearCacheOnDisconnect: true,
                        Suffix: encryption.Suffix)
                };
            }

            try
            {
                await _connections.SaveAsync(draft, cancellationToken, allowMissingSecret: true);
                // A name is reserved only after a successful save, so a failed candidate leaves
                // its name free for later ones.
                takenNames.Add(name);
                // The reported candidate carries the name it was saved under, which can differ
                // from the name it was found with.
                imported.Add(candidate with { Name = name });
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
            {
                failures.Add(new ImportFailure(candidate, ex.Message));
            }
        }

        return new ImportResult(imported, failures);
    }

    private ImportScan SafeScanDefault(IConnectionImportSource source)
    {
        try
        {
            return source.ScanDefaultLocations(_locations);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or XmlException)
        {
            // An unreadable source still returns a scan with empty lists and a message, so one
            // broken application does not hide the others. Any other exception propagates.
            return new ImportScan(source.Kind, [], [], [], [string.Format(Strings.CouldNotReadFiles, ex.Message)]);
        }
    }

    private async Task<IReadOnlyList<ImportScan>> MarkExistingAsync(
        IReadOnlyList<ImportScan> scans,
        CancellationToken cancellationToken)
    {
        IReadOnlyList<BucketConnection> existing =
            await _connections.GetAllAsync(cancellationToken);
        HashSet<string> existingSignatures = existing.Select(Signature)
                                                     .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Scans and candidates are copied with `with`; the lists passed in are not modified.
        return scans.Select(scan => scan with
        {
            Candidates = scan.Candidates.Select(candidate => candidate with
            {
                AlreadyAdded = existingSignatures.Contains(Signature(candidate))
            }).ToList()
        }).ToList();
    }

    private static string UniqueName(string name, HashSet<string> taken)
    {
        // A blank or whitespace-only name gets the default label; any other name is trimmed.
        name = name.Trim().Length == 0 ? Strings.ImportedConnection : name.Trim();
        if (!taken.Contains(name))
        {
            return name;
        }

        // Counting starts at 2. With "Prod" and "Prod (2)" taken, this returns "Prod (3)". The set
        // is finite, so the loop always ends.
        for (int i = 2;; i++)
        {
            string candidate = $"{name} ({i})";
            if (!taken.Contains(candidate))
            {
                return candidate;
            }
        }
    }

    /// <summary>
    /// The same account and location, even when imported from another application or saved with a
    /// different name. The secret is left out: an account saved without one behaves exactly like
    /// the same account saved with it.
    /// </summary>
    private static string Signature(BucketConnection connection)
    {
        string core = connection.IsFileServer
            ? FileServerSignature(
                connection.Provider, connection.ServiceUrl, connection.Host, connection.EffectivePort,
                connection.UserName, connection.RootPath)
            : Signature(
                connection.Provider,
                connection.ServiceUrl,
                connection.Region,
                connection.BucketName,
                connection.RootPrefix,
                connection.AccessKeyId);
        // Adding "|crypt" keeps an encrypted view and a plain view of the same bucket from
        // matching each other.
        return core + (connection.Encryption is null ? "" : "|crypt");
    }

    private static string FileServerSignature(
        StorageProvider provider,
        string? url,
        string? host,
        int? port,
        string? userName,
        string? rootPath)
    {
        // WebDAV is matched by URL and user only, ignoring case and trailing slashes. Other
        // servers are matched by host, port, user and normalized root path.
        return provider switch
        {
            StorageProvider.WebDav => string.Join('|',
                provider,
                (url ?? "").Trim().TrimEnd('/').ToLowerInvariant(),
                userName?.Trim() ?? ""),
            _ => string.Join('|',
                provider,
                (host ?? "").Trim().ToLowerInvariant(),
                port ?? FileServers.DefaultPort(provider),
                userName?.Trim() ?? "",
                FileServers.NormalizeRootPath(rootPath))
        };
    }

    private static string Signature(ImportCandidate candidate)
    {
        return CandidateSignature(candidate) + (candidate.Encryption is null ? "" : "|crypt");
    }

    private static string CandidateSignature(ImportCandidate candidate)
    {
        if (candidate.Server is { } server)
        {
            return FileServerSignature(
                candidate.Provider,
                candidate.ServiceUrl,
                server.Host,
                server.Port ?? FileServers.DefaultPort(candidate.Provider, server.Encryption ?? FtpEncryption.Explicit),
                server.UserName,
                server.RootPath);
        }

        return Signature(
            candidate.Provider,
            candidate.ServiceUrl,
            string.IsNullOrWhiteSpace(candidate.Region)
                ? StorageProviderPresets.DefaultRegion(candidate.Provider)
                : candidate.Region.Trim(),
            candidate.BucketName.Trim(),
            string.IsNullOrWhiteSpace(candidate.BucketName)
                ? ""
                : StorageProviderPresets.NormalizeRootPrefix(candidate.RootPrefix),
            candidate.AccessKeyId);
    }

    private static string Signature(
        StorageProvider provider,
        string? serviceUrl,
        string region,
        string bucket,
        string? prefix,
        string? accessKeyId)
    {
        string id;
        try
        {
            // Without a resolvable endpoint, the region tells AWS accounts apart. If the URL
            // cannot be resolved, only bucket, prefix and key id are compared.
            id = StorageProviderPresets.ResolveServiceUrl(provider, serviceUrl, region)
                 ?? "aws:" + region;
        }
        catch (InvalidOperationException)
        {
            id = "";
        }

        // The set's comparer ignores case for the whole string, so bucket and prefix case are
        // ignored too.
        return string.Join('|', id.ToLowerInvariant(), bucket, prefix, accessKeyId?.Trim() ?? "");
    }
}
