/*
 * Offers WinFsp as a mount adapter. It reports availability by checking for Windows and probing
 * the WinFsp native library, then mounts by wrapping the bucket file system in WinFspFileSystem
 * under a FileSystemHost. The returned session exposes the actual mount point and a completion
 * task that ends when WinFsp reports the unmount.
 */
using System.Runtime.Versioning;
using Fsp;
using Microsoft.Extensions.Logging;
using S3BucketClient.Adapters.WinFsp.Resources;
using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Modules.Mounting.Contracts;

namespace S3BucketClient.Adapters.WinFsp;

/// <summary>
/// Mounts the bucket file system as a Windows drive through the WinFsp user-mode driver.
/// </summary>
public sealed class WinFspMountAdapter : IMountAdapter
{
    private readonly ILoggerFactory _loggerFactory;

    public WinFspMountAdapter(ILoggerFactory loggerFactory)
    {
        _loggerFactory = loggerFactory;
    }

    public string Name => "winfsp";

    public string Description => Strings.Description;

    public int Priority => OperatingSystem.IsWindows() ? 0 : 100;

    public string MountPointHint => Strings.MountPointHint;

    public string SuggestMountPoint(string connectionName) => "*";

    public MountAdapterAvailability CheckAvailability()
    {
        if (!OperatingSystem.IsWindows())
        {
            return MountAdapterAvailability.Unavailable(Strings.WindowsOnly);
        }

        try
        {
            // The version call is made only as a probe. The listed load failures mean WinFsp is
            // not installed, and any other exception propagates.
            _ = FileSystemHost.Version();
            return MountAdapterAvailability.Available;
        }
        catch (Exception ex) when (ex is DllNotFoundException or TypeInitializationException or EntryPointNotFoundException)
        {
            return MountAdapterAvailability.Unavailable(Strings.NotInstalled);
        }
    }

    public Task<IMountSession> MountAsync(IBucketFileSystem fileSystem, MountRequest request, CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException(Strings.WindowsOnly);
        }

        var bridge = new WinFspFileSystem(fileSystem, request.VolumeLabel, _loggerFactory.CreateLogger<WinFspFileSystem>());
        var host = new FileSystemHost(bridge);
        // An empty or "*" mount point is passed to the host as null instead of as text.
        string? mountPoint = request.MountPoint is "" or "*" ? null : request.MountPoint;
        int result = host.Mount(mountPoint);
        if (result != WinFspFileSystem.StatusSuccess)
        {
            // Releases the host on a failed mount before throwing the NTSTATUS result.
            host.Dispose();
            throw new InvalidOperationException(string.Format(Strings.MountFailed, request.MountPoint, result));
        }

        return Task.FromResult<IMountSession>(new WinFspMountSession(host, bridge));
    }

    [SupportedOSPlatform("windows")]
    private sealed class WinFspMountSession : IMountSession, IAsyncDisposable
    {
        private readonly FileSystemHost _host;
        private readonly WinFspFileSystem _bridge;
        private int _unmounted;

        public WinFspMountSession(FileSystemHost host, WinFspFileSystem bridge)
        {
            _host = host;
            _bridge = bridge;
            // Reads the mount point back from the host, so Location holds the location WinFsp
            // actually used.
            Location = host.MountPoint();
        }

        public string Location { get; }

        public Task Completion => _bridge.UnmountedTask;

        public Task UnmountAsync()
        {
            // Only the first caller unmounts and disposes the host. Later or concurrent calls just
            // return the same completion.
            if (Interlocked.Exchange(ref _unmounted, 1) == 0)
            {
                _host.Unmount();
                _host.Dispose();
            }

            return Completion;
        }

        public async ValueTask DisposeAsync() => await UnmountAsync();
    }
}
