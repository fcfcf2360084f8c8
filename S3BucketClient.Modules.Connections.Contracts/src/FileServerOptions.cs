namespace S3BucketClient.Modules.Connections.Contracts;

/// <summary>SFTP settings. The password or the key passphrase is set according to <paramref name="AuthMode"/>.</summary>
/// <param name="RootPath">"" is the user's home folder; a leading "/" makes the path absolute.</param>
public sealed record SftpOptions(
    string Host,
    int Port,
    string UserName,
    SftpAuthMode AuthMode,
    string? Password,
    string? PrivateKeyPath,
    string? PrivateKeyPassphrase,
    string RootPath)
{
    /// <summary>Keeps the password and passphrase out of logs.</summary>
    public override string ToString() => $"{UserName}@{Host}:{Port} ({AuthMode})";
}

/// <summary>FTP/FTPS settings. A blank user name or "anonymous" signs in anonymously.</summary>
public sealed record FtpOptions(
    string Host,
    int Port,
    string? UserName,
    string? Password,
    FtpEncryption Encryption,
    bool PassiveMode,
    string RootPath)
{
    public bool IsAnonymous => FileServers.IsAnonymousFtpUser(UserName);

    /// <summary>Keeps the password out of logs.</summary>
    public override string ToString() => $"{UserName}@{Host}:{Port} ({Encryption})";
}

/// <summary>WebDAV settings; no user name means anonymous access.</summary>
public sealed record WebDavOptions(Uri Url, string? UserName, string? Password)
{
    /// <summary>Keeps the password out of logs.</summary>
    public override string ToString() => Url.ToString();
}

/// <summary>Rules shared by the SFTP, FTP and WebDAV connections.</summary>
public static class FileServers
{
    /// <summary>True for the providers handled as file servers rather than object storage.</summary>
    public static bool IsFileServer(StorageProvider provider) =>
        provider is StorageProvider.Sftp or StorageProvider.Ftp or StorageProvider.WebDav;

    /// <summary>True for a blank FTP user name or "anonymous".</summary>
    public static bool IsAnonymousFtpUser(string? userName) =>
        string.IsNullOrWhiteSpace(userName) || userName.Trim().Equals("anonymous", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The root path as stored: trimmed, with forward slashes and no trailing slash. "" stands for the home
    /// folder and a leading "/" keeps the path absolute.
    /// </summary>
    public static string NormalizeRootPath(string? rootPath)
    {
        var path = (rootPath ?? "").Trim().Replace('\\', '/');
        return path.Length > 1 ? path.TrimEnd('/') : path;
    }

    /// <summary>The standard port: SFTP 22, FTP 21 (990 for implicit TLS), WebDAV 443.</summary>
    public static int DefaultPort(StorageProvider provider, FtpEncryption encryption = FtpEncryption.Explicit) =>
        provider switch
        {
            StorageProvider.Sftp => 22,
            StorageProvider.Ftp => encryption == FtpEncryption.Implicit ? 990 : 21,
            _ => 443
        };

    /// <summary>
    /// A label for the server and folder, such as <c>sftp://user@host:22/path</c> (a folder under the home
    /// folder as <c>/~/path</c>), or the WebDAV URL.
    /// </summary>
    public static string Describe(BucketEndpoint endpoint) =>
        endpoint switch
        {
            { Sftp: { } sftp } => Address("sftp", sftp.UserName, sftp.Host, sftp.Port, sftp.RootPath),
            { Ftp: { } ftp } => Address(ftp.Encryption == FtpEncryption.None ? "ftp" : "ftps",
                ftp.IsAnonymous ? null : ftp.UserName, ftp.Host, ftp.Port, ftp.RootPath),
            { WebDav: { } webDav } => webDav.Url.ToString(),
            _ => endpoint.ServiceUrl ?? endpoint.ConnectionName
        };

    private static string Address(string scheme, string? userName, string host, int port, string rootPath)
    {
        var user = string.IsNullOrWhiteSpace(userName) ? "" : userName.Trim() + "@";
        var hostPart = host.Contains(':') && !host.StartsWith('[') ? $"[{host}]" : host;
        var root = NormalizeRootPath(rootPath);
        var path = root.Length == 0 ? "" : root.StartsWith('/') ? root : "/~/" + root;
        return $"{scheme}://{user}{hostPart}:{port}{path}";
    }
}
