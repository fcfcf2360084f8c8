using System.Text;
using System.Xml;
using System.Xml.Linq;
using S3BucketClient.Modules.Connections.Application.Import;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.Connections.Resources;

namespace S3BucketClient.Modules.Connections.Infrastructure.Import;

/// <summary>
/// Reads FileZilla's site manager (<c>sitemanager.xml</c>): one <c>Server</c> element per site,
/// possibly inside <c>Folder</c> elements. SFTP and the FTP variants are taken; other protocols
/// are counted and skipped.
/// </summary>
internal sealed class FileZillaImportSource : IConnectionImportSource
{
    public ImportSourceKind Kind => ImportSourceKind.FileZilla;

    public ImportScan ScanDefaultLocations(ImportLocations locations)
    {
        List<string> files = new List<string>
            {
                Path.Combine(locations.RoamingAppData, "FileZilla", "sitemanager.xml"),
                Path.Combine(locations.XdgConfigHome, "filezilla", "sitemanager.xml"),
                Path.Combine(locations.Home, ".config", "filezilla", "sitemanager.xml"),
                Path.Combine(locations.Home, ".filezilla", "sitemanager.xml"),
            }
            // Ordinal: on Linux "FileZilla" (roaming data = ~/.config) and "filezilla" are two folders.
            .Distinct(StringComparer.Ordinal)
            .ToList();
        List<string> found = files.Where(File.Exists).ToList();

        var candidates = new List<ImportCandidate>();
        var warnings = new List<string>();
        foreach (var file in found)
        {
            Read(file, File.ReadAllText(file), candidates, warnings);
        }

        return new ImportScan(Kind, files, found, candidates, warnings);
    }

    public bool CanRead(string path, string content) =>
        content.Contains("<FileZilla3", StringComparison.Ordinal) && content.Contains("<Server", StringComparison.Ordinal);

    public ImportScan ScanFile(string path, string content)
    {
        var candidates = new List<ImportCandidate>();
        var warnings = new List<string>();
        Read(path, content, candidates, warnings);
        return new ImportScan(Kind, [path], [path], candidates, warnings);
    }

    private static void Read(string path, string content, List<ImportCandidate> candidates, List<string> warnings)
    {
        XDocument document;
        try
        {
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
            using XmlReader reader = XmlReader.Create(new StringReader(content), settings);
            document = XDocument.Load(reader);
        }
        catch (XmlException)
        {
            warnings.Add(Strings.FileZillaUnreadable);
            return;
        }

        var skipped = false;
        var tlsIfAvailable = false;
        foreach (XElement server in document.Descendants("Servers").Descendants("Server"))
        {
            ImportCandidate? candidate = Parse(path, server, out var usedTlsIfAvailable);
            if (candidate is null)
            {
                skipped = true;
                continue;
            }

            tlsIfAvailable |= usedTlsIfAvailable;
            candidates.Add(candidate);
        }

        if (tlsIfAvailable)
        {
            warnings.Add(Strings.FileZillaTlsIfAvailable);
        }

        if (skipped)
        {
            warnings.Add(Strings.FileZillaSkipped);
        }
    }

    /// <summary>One site, or null when its protocol is not SFTP or FTP or it names no host.</summary>
    private static ImportCandidate? Parse(string path, XElement server, out bool tlsIfAvailable)
    {
        var protocol = (string?)server.Element("Protocol") ?? "0";
        tlsIfAvailable = protocol == "0";
        // FileZilla's protocol numbers: 0 FTP with TLS if available, 1 SFTP, 3 implicit FTPS,
        // 4 explicit FTPS, 6 plain FTP.
        (StorageProvider Provider, FtpEncryption? Encryption)? kind = protocol switch
        {
            "0" or "4" => (StorageProvider.Ftp, FtpEncryption.Explicit),
            "1" => (StorageProvider.Sftp, null),
            "3" => (StorageProvider.Ftp, FtpEncryption.Implicit),
            "6" => (StorageProvider.Ftp, FtpEncryption.None),
            _ => null,
        };
        var host = ((string?)server.Element("Host"))?.Trim();
        if (kind is not { } site || string.IsNullOrEmpty(host))
        {
            tlsIfAvailable = false;
            return null;
        }

        int? port = int.TryParse((string?)server.Element("Port"), out var parsedPort) && parsedPort > 0 ? parsedPort : null;
        // Logon types: 0 anonymous, 1 normal, 2 ask for password, 3 interactive, 4 account,
        // 5 key file.
        var logonType = (string?)server.Element("Logontype") ?? "1";
        var user = logonType == "0" ? null : ((string?)server.Element("User"))?.Trim();
        var keyFile = logonType == "5" && site.Provider is StorageProvider.Sftp ? (string?)server.Element("Keyfile") : null;

        string? password = null;
        string? note = null;
        if (logonType is "2" or "3")
        {
            note = Strings.FileZillaAskPassword;
        }
        else if (logonType is "1" or "4" && server.Element("Pass") is { } pass)
        {
            switch ((string?)pass.Attribute("encoding"))
            {
                case "base64":
                    try
                    {
                        password = Encoding.UTF8.GetString(Convert.FromBase64String(pass.Value));
                    }
                    catch (FormatException)
                    {
                        note = Strings.FileZillaUnreadable;
                    }
                    break;
                case "crypt":
                    // Protected by FileZilla's master password, which is not asked for here.
                    note = Strings.FileZillaMasterPassword;
                    break;
                default:
                    password = pass.Value;
                    break;
            }
        }

        var name = ((string?)server.Element("Name"))?.Trim() is { Length: > 0 } siteName ? siteName : host;
        return new ImportCandidate(
            ImportSourceKind.FileZilla,
            path,
            name,
            site.Provider,
            null,
            null,
            "",
            null,
            null,
            null,
            string.IsNullOrEmpty(password) ? null : password,
            note,
            false)
        {
            Server = new ImportedServer(
                host,
                port,
                string.IsNullOrEmpty(user) ? null! : user,
                DecodeRemoteDir((string?)server.Element("RemoteDir")),
                site.Provider is StorageProvider.Sftp ? keyFile is null ? SftpAuthMode.Password : SftpAuthMode.PrivateKey : null,
                keyFile,
                site.Encryption,
                site.Provider is StorageProvider.Ftp
                    ? !string.Equals((string?)server.Element("PasvMode"), "MODE_ACTIVE", StringComparison.Ordinal)
                    : null),
        };
    }

    /// <summary>
    /// FileZilla stores the start folder as "type prefixLength [prefix] (length segment)...",
    /// e.g. "1 0 4 home 6 deploy" for /home/deploy. Empty or unreadable gives "" (the home folder).
    /// </summary>
    private static string DecodeRemoteDir(string? encoded)
    {
        if (string.IsNullOrWhiteSpace(encoded))
        {
            return "";
        }

        var position = 0;
        if (ReadNumber(encoded, ref position) is null || ReadNumber(encoded, ref position) is not { } prefixLength)
        {
            return "";
        }

        position += prefixLength > 0 ? prefixLength + 1 : 0;
        var segments = new List<string>();
        while (position < encoded.Length && ReadNumber(encoded, ref position) is { } length)
        {
            if (position + length > encoded.Length)
            {
                return "";
            }

            segments.Add(encoded.Substring(position, length));
            position += length + 1;
        }

        return segments.Count == 0 ? "/" : "/" + string.Join("/", segments);
    }

    /// <summary>Reads a number and the space after it; null when none stands at the position.</summary>
    private static int? ReadNumber(string text, ref int position)
    {
        var start = position;
        while (position < text.Length && char.IsAsciiDigit(text[position]))
        {
            position++;
        }

        if (position == start || !int.TryParse(text.AsSpan(start, position - start), out var value))
        {
            return null;
        }

        position++;
        return value;
    }
}
