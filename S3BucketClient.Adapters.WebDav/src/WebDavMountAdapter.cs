using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using S3BucketClient.Adapters.WebDav.Resources;
using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Modules.Mounting.Contracts;

namespace S3BucketClient.Adapters.WebDav;

/// <summary>
/// "Mounts" a bucket by serving it over WebDAV on a loopback address, so a file manager (or a
/// browser) opens the mount's location, an http:// URL. Needs no driver, so it is the fallback
/// wherever no native adapter is available.
/// </summary>
public sealed class WebDavMountAdapter : IMountAdapter
{
    private readonly ILoggerFactory _loggerFactory;

    public WebDavMountAdapter(ILoggerFactory loggerFactory)
    {
        _loggerFactory = loggerFactory;
    }

    public string Name => "webdav";

    public string Description => Strings.Description;

    /// <summary>After each system's native adapter (0), before the ones for other systems (100).</summary>
    public int Priority => 50;

    public string MountPointHint => Strings.MountPointHint;

    public string SuggestMountPoint(string connectionName) => $"http://127.0.0.1:{FreePort()}/";

    public MountAdapterAvailability CheckAvailability() =>
        HttpListener.IsSupported ? MountAdapterAvailability.Available : MountAdapterAvailability.Unavailable(Strings.NotSupported);

    public Task<IMountSession> MountAsync(IBucketFileSystem fileSystem, MountRequest request, CancellationToken cancellationToken)
    {
        var prefix = ToPrefix(request.MountPoint);
        var server = new WebDavServer(fileSystem, prefix, _loggerFactory.CreateLogger<WebDavServer>());
        server.Start();
        return Task.FromResult<IMountSession>(server);
    }

    /// <summary>
    /// The listener prefix a mount point names: empty picks a free port; a bare port number or an
    /// http URL on a loopback host is taken as given, always ending in '/'.
    /// </summary>
    internal static string ToPrefix(string? mountPoint)
    {
        var text = mountPoint?.Trim() ?? "";
        if (text.Length == 0)
            return $"http://127.0.0.1:{FreePort()}/";

        if (ushort.TryParse(text, out var port) && port > 0)
            return $"http://127.0.0.1:{port}/";

        if (!text.Contains("://"))
            text = "http://" + text;

        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttp)
            throw new ArgumentException(string.Format(Strings.InvalidMountPoint, mountPoint));

        if (!uri.IsLoopback)
            throw new ArgumentException(string.Format(Strings.NotLoopback, mountPoint));

        var path = uri.AbsolutePath.EndsWith('/') ? uri.AbsolutePath : uri.AbsolutePath + "/";
        return $"http://{uri.Authority}{path}";
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }
        finally
        {
            listener.Stop();
        }
    }
}
