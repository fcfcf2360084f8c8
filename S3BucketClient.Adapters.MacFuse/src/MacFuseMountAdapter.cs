using Microsoft.Extensions.Logging;
using S3BucketClient.Adapters.MacFuse.Resources;
using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Modules.Mounting.Contracts;

namespace S3BucketClient.Adapters.MacFuse;

/// <summary>
/// Mounts the bucket file system as a macOS volume through one FUSE library (FUSE-T or macFUSE).
/// </summary>
public sealed class MacFuseMountAdapter : IMountAdapter
{
    private readonly MacFuseLibrary _library;
    private readonly ILoggerFactory _loggerFactory;

    public MacFuseMountAdapter(MacFuseLibrary library, ILoggerFactory loggerFactory)
    {
        _library = library;
        _loggerFactory = loggerFactory;
    }

    public string Name => _library.Name;

    public string Description => string.Format(Strings.Description, _library.ProductName);

    public int Priority => OperatingSystem.IsMacOS() ? _library.Priority : 100;

    public string MountPointHint => Strings.MountPointHint;

    public string SuggestMountPoint(string connectionName) =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "S3",
            string.Concat(connectionName.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == ' ' ? '-' : c)));

    public MountAdapterAvailability CheckAvailability()
    {
        if (!OperatingSystem.IsMacOS())
            return MountAdapterAvailability.Unavailable(string.Format(Strings.MacOsOnly, _library.ProductName));

        return _library.TryLoad(out _)
            ? MountAdapterAvailability.Available
            : MountAdapterAvailability.Unavailable(string.Format(Strings.NotInstalled, _library.ProductName));
    }

    public async Task<IMountSession> MountAsync(IBucketFileSystem fileSystem, MountRequest request, CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsMacOS())
            throw new PlatformNotSupportedException(string.Format(Strings.MacOsOnly, _library.ProductName));

        if (!_library.TryLoad(out var handle))
            throw new InvalidOperationException(string.Format(Strings.NotInstalled, _library.ProductName));

        var mountPoint = Path.GetFullPath(request.MountPoint!);
        Directory.CreateDirectory(mountPoint);

        var volume = new MacFuseFileSystem(fileSystem, _loggerFactory.CreateLogger<MacFuseFileSystem>());
        await volume.MountAsync(handle, mountPoint, request.VolumeLabel, _library.ExtraOptions, cancellationToken);
        return new MacFuseMountSession(mountPoint, volume);
    }

    private sealed class MacFuseMountSession(string location, MacFuseFileSystem volume) : IMountSession
    {
        public string Location { get; } = location;

        public Task Completion => volume.Completion;

        public async Task UnmountAsync()
        {
            volume.Unmount();
            await Completion;
        }

        public async ValueTask DisposeAsync() => await UnmountAsync();
    }
}
