using System;
using System.Threading;
using System.Threading.Tasks;
using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Modules.Mounting.Contracts;

namespace S3BucketClient.Modules.Mounting.Application.DTO;

/// <summary>
/// One bucket mounted under a drive letter: the mount session plus
/// the file layer over the bucket's objects.
/// </summary>
public sealed class ActiveMount : IAsyncDisposable {
    private readonly IBucketFileSystem _fileSystem;
    /// <summary>
    /// 0 while live, 1 once disposal has begun; an int so Interlocked can swap it.
    /// </summary>
    private int _disposed;

    public ActiveMount(
        string connectionId,
        string connectionName,
        string mountPoint,
        string adapterName,
        IMountSession session,
        IBucketFileSystem fileSystem,
        DateTimeOffset? pointInTime = null) {
        ConnectionId = connectionId;
        ConnectionName = connectionName;
        MountPoint = mountPoint;
        PointInTime = pointInTime;
        // Read once here, so this keeps the value the file layer had at mount time, while
        // IsEncrypted is re-read on each access.
        IsReadOnly = fileSystem.IsReadOnly;
        AdapterName = adapterName;
        Session = session;
        _fileSystem = fileSystem;
    }

    /// <summary>The saved connection this mount was opened from.</summary>
    public string ConnectionId { get; }

    /// <summary>Friendly connection name.</summary>
    public string ConnectionName { get; }

    /// <summary>The native drive letter, e.g. "D:".</summary>
    public string MountPoint { get; }

    /// <summary>Which adapter served this mount.</summary>
    public string AdapterName { get; }

    /// <summary>True when the file layer is read-only.</summary>
    public bool IsReadOnly { get; }

    /// <summary>When this is a point-in-time view, the instant it mounts; otherwise null.</summary>
    public DateTimeOffset? PointInTime { get; }

    /// <summary>The live mount session.</summary>
    public IMountSession Session { get; }

    /// <summary>The backing store location reported by the session.</summary>
    public string Location => Session.Location;

    /// <summary>True when the file layer reports encryption support.</summary>
    public bool IsEncrypted => _fileSystem.Features.HasFlag(FileSystemFeatures.Encrypted);

    /// <summary>
    /// Tears down the session first - the drive must be gone before the
    /// file layer underneath it is disposed - then the file layer itself.
    /// </summary>
    public async ValueTask DisposeAsync() {
        // Only the first call, even among concurrent ones, swaps 0 to 1 and tears down; later
        // calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) == 1) {
            return;
        }

        // The file layer is disposed even when session teardown throws; that exception still
        // propagates unless the file layer's disposal also throws and replaces it.
        try {
            await Session.DisposeAsync();
        } finally {
            await _fileSystem.DisposeAsync();
        }
    }
}
