/*
 * Flattens a stored bucket connection into one immutable settings record for connecting to a file
 * server, resolving defaults and the WebDAV service URL in one place.
 */
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.Connections.Domain.Entities;

namespace S3BucketClient.Modules.Connections.Application.DTO;

public sealed record FileServerSettings(
    string Host,
    int Port,
    string UserName,
    string RootPath,
    SftpAuthMode SftpAuthMode,
    string? PrivateKeyPath,
    FtpEncryption Encryption,
    bool PassiveMode,
    string? Url)
{
    /// <summary>
    /// Callers get fully resolved values, so they need no null checks for the host, port or passive
    /// mode.
    /// </summary>
    public static FileServerSettings From(BucketConnection connection)
    {
        // Only WebDAV uses the service URL. An unparseable one leaves Url null.
        Uri? serviceUrl = connection.Provider == StorageProvider.WebDav &&
                          Uri.TryCreate(connection.ServiceUrl, UriKind.Absolute, out Uri? uri)
            ? uri
            : null;

        // A parsed WebDAV URL supplies the host and port ahead of the connection's own fields.
        // Otherwise the host falls back to empty and the port to EffectivePort. An unset passive
        // mode becomes true.
        return new FileServerSettings(
            serviceUrl?.Host ?? connection.Host ?? "",
            serviceUrl?.Port ?? connection.EffectivePort,
            connection.UserName,
            FileServers.NormalizeRootPath(connection.RootPath),
            connection.EffectiveSftpAuthMode,
            connection.PrivateKeyPath,
            connection.EffectiveFtpEncryption,
            connection.FtpPassiveMode ?? true,
            serviceUrl?.ToString());
    }
}
