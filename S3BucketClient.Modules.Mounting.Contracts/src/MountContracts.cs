using System;
using System.Threading;
using System.Threading.Tasks;
using S3BucketClient.Modules.FileSystem.Contracts;

namespace S3BucketClient.Modules.Mounting.Contracts;

/// <summary>
/// Contract for an OS-level mount adapter. One implementation per host OS
/// (WinFSP on Windows, FUSE on Linux/macOS). The host application discovers
/// all module plugins that contribute
/// implementations of this interface and lets the user mount any bucket
/// connection as a local filesystem.
/// </summary>
public interface IMountAdapter
{
    /// <summary>Stable identifier, e.g. <c>winfsp</c> or <c>fuse</c>.</summary>
    string Name { get; }

    /// <summary>User-facing display name, e.g. <c>WinFSP</c> or <c>libfuse 3</c>.</summary>
    string Description { get; }

    /// <summary>
    /// Selection priority when multiple adapters are available for the same
    /// host OS. Lower values win. The user can always pick an adapter
    /// explicitly via the UI.
    /// </summary>
    int Priority { get; }

    /// <summary>
    /// Default mount-point hint shown in the UI (e.g. <c>M:</c> on Windows,
    /// <c>~/s3client-mounts/&lt;name&gt;</c> on Linux).
    /// </summary>
    string? MountPointHint { get; }

    /// <summary>
    /// Returns a platform-appropriate suggestion for where to mount the
    /// supplied connection by default, or <c>null</c> if no reasonable
    /// suggestion is available (e.g. when the adapter needs user input).
    /// </summary>
    string? SuggestMountPoint(string connectionName);

    /// <summary>
    /// Synchronous availability check (probes the OS for the required driver
    /// or library). Called frequently from the UI so MUST NOT block.
    /// </summary>
    MountAdapterAvailability CheckAvailability();

    /// <summary>
    /// Mounts the supplied <see cref="IBucketFileSystem"/> at the mount
    /// point described in <paramref name="request"/> and returns a session
    /// that owns the OS-level resource. Disposing or calling
    /// <see cref="IMountSession.UnmountAsync"/> removes the mount cleanly.
    /// </summary>
    Task<IMountSession> MountAsync(IBucketFileSystem fileSystem, MountRequest request, CancellationToken cancellationToken);
}

/// <summary>
/// Availability result for an <see cref="IMountAdapter"/>, used to drive the
/// UI's per-OS hint banner ("Install one of the supported drivers: WinFSP" /
/// "Install libfuse3").
/// </summary>
public sealed record MountAdapterAvailability(bool IsAvailable, string? Reason)
{
    /// <summary>Convenience singleton for the success path.</summary>
    public static MountAdapterAvailability Available { get; } = new(true, null);

    /// <summary>Convenience helper for the missing-dependency path.</summary>
    public static MountAdapterAvailability Unavailable(string reason) => new(false, reason);
}

/// <summary>
/// Mount request describing the target location. Both fields are
/// filesystem-native: drive letter + colon for Windows, absolute directory
/// (or <c>null</c> when the adapter wants to auto-pick) for Unix.
/// </summary>
public sealed record MountRequest(string? MountPoint, string? VolumeLabel);

/// <summary>
/// Live mount session. Disposing the session unmounts the bucket; long-running
/// owners (e.g. the connection manager) are expected to hold strong references
/// to the session rather than the adapter.
/// </summary>
public interface IMountSession : IAsyncDisposable
{
    /// <summary>The actual mount location, which adapters may rewrite (auto-assigned drive letter, etc.).</summary>
    string Location { get; }

    /// <summary>Awaitable that completes when the underlying mount has terminated for any reason.</summary>
    Task Completion { get; }

    /// <summary>Asynchronously unmounts and disposes the underlying resources.</summary>
    Task UnmountAsync();
}
