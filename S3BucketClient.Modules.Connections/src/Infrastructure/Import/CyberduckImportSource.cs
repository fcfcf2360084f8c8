/*
 * Finds Cyberduck bookmark files and turns each one into an import candidate for either an S3
 * connection or an SFTP, FTP or WebDAV server. ScanDefaultLocations gathers the bookmark folders,
 * reads every .duck file and passes it to Parse. ScanFile does the same for a single file the user
 * picked. Parse first flattens the plist with ReadPlistDictionary, then tries FileServerCandidate,
 * and only builds an S3 candidate when the protocol starts with "s3". No secret is read from the
 * file: candidates carry only a note that the password lives in the keychain.
 */
using System.Xml;
using System.Xml.Linq;
using S3BucketClient.Modules.Connections.Application.Import;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.Connections.Resources;

namespace S3BucketClient.Modules.Connections.Infrastructure.Import;

/// <summary>
/// Reads Cyberduck favorites. A favorite is one <c>.duck</c> file per entry: an Apple plist
/// with Cyberduck's own <c>Protocol</c> / <c>Hostname</c> keys.
/// </summary>
internal sealed class CyberduckImportSource : IConnectionImportSource
{
    public ImportSourceKind Kind => ImportSourceKind.Cyberduck;

    public ImportScan ScanDefaultLocations(ImportLocations locations)
    {
        // Several of these folders will usually not exist on a given machine; missing ones are
        // filtered out further down, yet all of them are still reported as searched.
        List<string> directories =
        [
            Path.Combine(locations.RoamingAppData, "Cyberduck", "Bookmarks"),
            Path.Combine(locations.Home, "Library", "Group Containers", "G69SCX94XU.duck", "Library", "Application Support", "duck", "Bookmarks"),
            Path.Combine(locations.Home, "Library", "Application Support", "Cyberduck", "Bookmarks"),
            Path.Combine(locations.Home, ".duck", "bookmarks"),
        ];
        string packages = Path.Combine(locations.LocalAppData, "Packages");
        if (Directory.Exists(packages))
        {
            // Each installed package folder whose name matches the prefix adds one more folder to
            // the search.
            directories.AddRange(Directory.EnumerateDirectories(packages, "iterate.Cyberduck*")
                .Select(package => Path.Combine(package, "RoamingState", "Cyberduck", "Bookmarks")));
        }

        // Duplicates are removed case-insensitively, so a folder reached through two entries is
        // not scanned twice. Files are sorted so the candidates always come out in a stable order.
        List<string> files = directories.Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(Directory.Exists)
            .SelectMany(directory => Directory.EnumerateFiles(directory, "*.duck"))
            .OrderBy(file => file, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var candidates = new List<ImportCandidate>();
        var issues = new List<string>();
        var otherProtocols = 0;
        foreach (var file in files)
        {
            try
            {
                // Only XmlException is caught here. An I/O failure while reading a file escapes
                // and ends the whole scan.
                ImportCandidate? candidate = Parse(file, File.ReadAllText(file), out var protocol);
                if (candidate is null)
                {
                    // A null result with a known protocol is counted as a favorite for a different
                    // service. A file with no Protocol key, or with no top-level dict, is dropped
                    // without any message.
                    otherProtocols += protocol is null ? 0 : 1;
                }
                else
                {
                    candidates.Add(candidate);
                }
            }
            catch (XmlException)
            {
                issues.Add(string.Format(Strings.CyberduckUnreadable, Path.GetFileName(file)));
            }
        }

        if (otherProtocols > 0)
        {
            // All unsupported favorites are reported together as one issue with a count, rather
            // than one issue per file.
            issues.Add(string.Format(Strings.CyberduckOtherProtocols, otherProtocols));
        }

        // The first list holds every folder that was searched. The second holds only the folders
        // that actually contained .duck files.
        return new ImportScan(
            Kind,
            directories,
            files.Select(file => Path.GetDirectoryName(file)).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            candidates,
            issues);
    }

    /// <summary>
    /// A cheap ordinal text test that does no XML parsing, so a file that passes it can still fail
    /// when it is parsed.
    /// </summary>
    public bool CanRead(string path, string content) =>
        content.Contains("<plist", StringComparison.Ordinal) && content.Contains("<key>Protocol</key>", StringComparison.Ordinal);

    /// <summary>
    /// Reads the single selected favorite. An SFTP/FTP/WebDAV favorite is kept (as a server)
    /// rather than reported as "not S3".
    /// </summary>
    public ImportScan ScanFile(string path, string content)
    {
        // Unlike the default scan, a malformed file throws XmlException to the caller. The message
        // argument can be null when the file has no Protocol key.
        ImportCandidate? candidate = Parse(path, content, out var protocol);
        return new ImportScan(
            Kind,
            [path],
            [path],
            candidate is null ? [] : [candidate],
            candidate is not null ? [] : [string.Format(Strings.CyberduckNotS3, protocol)]);
    }

    private static ImportCandidate? Parse(string path, string content, out string? protocol)
    {
        Dictionary<string, string> values = ReadPlistDictionary(content);
        protocol = values.GetValueOrDefault("Protocol");

        // Server protocols are checked first, so they never reach the S3 prefix test below.
        ImportCandidate? server = FileServerCandidate(path, values, protocol);
        if (server is not null)
        {
            return server;
        }

        // The test is a case-insensitive prefix match, so "S3" and any protocol name beginning
        // with "s3" both qualify.
        if (protocol is null || !protocol.StartsWith("s3", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var host = values.GetValueOrDefault("Hostname") is { Length: > 0 } favoriteHost ? favoriteHost : "s3.amazonaws.com";
        var port = int.TryParse(values.GetValueOrDefault("Port"), out var favoritePort) ? favoritePort : 443;
        var scheme = port is 80 || string.Equals(values.GetValueOrDefault("Scheme"), "http", StringComparison.OrdinalIgnoreCase)
            ? "http" : "https";
        var portSuffix = port is 80 or 443 ? "" : $":{port}";
        EndpointClassifier.Classified endpoint = EndpointClassifier.Classify(
            $"{scheme}://{host}{portSuffix}",
            values.GetValueOrDefault("Region"),
            null,
            true);
        (var bucket, var prefix) = EndpointClassifier.SplitBucketPath(values.GetValueOrDefault("Path"));

        var username = values.GetValueOrDefault("Username");
        // A blank or "anonymous" username leaves the access key null, which also removes the
        // keychain note below.
        var access = string.IsNullOrWhiteSpace(username) || username.Equals("anonymous", StringComparison.OrdinalIgnoreCase)
            ? null : username.Trim();

        return new ImportCandidate(
            ImportSourceKind.Cyberduck,
            path,
            values.GetValueOrDefault("Nickname") is { Length: > 0 } nickname ? nickname : host,
            endpoint.Provider,
            endpoint.ServiceUrl,
            endpoint.Region,
            bucket,
            prefix,
            null,
            access,
            null,
            access is null ? null : Strings.CyberduckSecretInKeychain,
            false);
    }

    /// <summary>
    /// A favorite for a file server, when the service is SFTP, FTP(S), or WebDAV(S); null when it
    /// is anything else.
    /// </summary>
    private static ImportCandidate? FileServerCandidate(string path, Dictionary<string, string> values, string? protocol)
    {
        // Lower-casing first makes the protocol match case-insensitive; any unlisted protocol
        // gives null.
        StorageProvider? provider = protocol?.ToLowerInvariant() switch
        {
            "sftp" => StorageProvider.Sftp,
            "ftp" or "ftps" => StorageProvider.Ftp,
            "dav" or "davs" => StorageProvider.WebDav,
            _ => null,
        };
        // A server favorite with no Hostname returns null here. Parse then fails the S3 test, so
        // the scan counts it as an other-protocol favorite.
        if (provider is not { } kind
            || values.GetValueOrDefault("Hostname") is not { Length: > 0 } host)
        {
            return null;
        }

        // A port of zero, a negative port or one that cannot be parsed becomes null.
        int? port = int.TryParse(values.GetValueOrDefault("Port"), out var parsedPort) && parsedPort > 0 ? parsedPort : null;
        var username = values.GetValueOrDefault("Username");
        var anonymous = string.IsNullOrWhiteSpace(username) || username.Equals("anonymous", StringComparison.OrdinalIgnoreCase);

        var name = values.GetValueOrDefault("Nickname") is { Length: > 0 } nickname ? nickname : host;

        var remote = values.GetValueOrDefault("Path");
        if (provider is StorageProvider.WebDav)
        {
            // protocol cannot be null here, because the provider was matched from it.
            var https = protocol!.Equals("davs", StringComparison.OrdinalIgnoreCase);
            var defaultPort = https ? 443 : 80;
            var baseUrl = string.Concat(https ? "https" : "http", "://", host,
                port is { } p && p != defaultPort ? $":{p}" : "");
            // Path "/a/b/" becomes "/a/b", giving the service URL "…/a/b/". A missing path becomes
            // "/", giving "…/".
            var folder = string.Concat("/", (remote ?? "").Trim('/'));
            return new ImportCandidate(
                ImportSourceKind.Cyberduck,
                path,
                name,
                provider.Value,
                baseUrl + (folder == "/" ? "/" : folder + "/"),
                null,
                "",
                null,
                null,
                null,
                null,
                anonymous ? null : Strings.CyberduckPasswordInKeychain,
                false)
            {
                Server = new ImportedServer(null, null, anonymous ? null : username.Trim(), null, null, null, null, null),
            };
        }

        // A key file switches SFTP to private-key auth and removes the password note.
        var keyFile = values.GetValueOrDefault("Private Key File");
        // This value is used only for the FTP provider; FTPS maps to explicit encryption.
        var encryption = protocol.Equals("ftps", StringComparison.OrdinalIgnoreCase)
            ? FtpEncryption.Explicit : FtpEncryption.None;
        // For FTP, passive mode is on unless the favorite says "active". SFTP gets an auth mode
        // instead, and an empty Path is stored as null.
        return new ImportCandidate(
            ImportSourceKind.Cyberduck,
            path,
            name,
            provider.Value,
            null,
            null,
            "",
            null,
            null,
            null,
            null,
            keyFile is not null || anonymous ? null : Strings.CyberduckPasswordInKeychain,
            false)
        {
            Server = new ImportedServer(
                host,
                port,
                anonymous ? null : username.Trim(),
                string.IsNullOrWhiteSpace(remote) ? null : remote,
                provider is StorageProvider.Sftp ? keyFile is null ? SftpAuthMode.Password : SftpAuthMode.PrivateKey : null,
                keyFile,
                provider is StorageProvider.Ftp ? encryption : null,
                provider is StorageProvider.Ftp
                    ? !string.Equals(values.GetValueOrDefault("FTP Connect Mode"), "active", StringComparison.OrdinalIgnoreCase)
                    : null),
        };
    }

    /// <summary>
    /// Reads the top-level key/value pairs of a plist dictionary. Only string and integer values
    /// are kept; any other value is skipped.
    /// </summary>
    private static Dictionary<string, string> ReadPlistDictionary(string content)
    {
        // Plists carry a DOCTYPE header. Ignoring it and setting no resolver lets the file load
        // without fetching any external resource.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
        using XmlReader reader = XmlReader.Create(new StringReader(content), settings);
        XDocument document = XDocument.Load(reader);

        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        // Only the first dict directly under the root is read, so nested dictionaries are never
        // reached.
        XElement? dictionary = document.Root?.Element("dict");
        if (dictionary is null)
        {
            return values;
        }

        // Each key element is paired with the element that follows it. Booleans, arrays and nested
        // dicts use up their key without being stored, and a key that appears twice keeps its last
        // value.
        string? key = null;
        foreach (XElement element in dictionary.Elements())
        {
            if (element.Name.LocalName == "key")
            {
                key = element.Value;
            }
            else if (key is not null)
            {
                if (element.Name.LocalName is "string" or "integer")
                {
                    values[key] = element.Value;
                }
                // Clearing the key stops a second value in a row from being stored under the same
                // key.
                key = null;
            }
        }
        return values;
    }
}
