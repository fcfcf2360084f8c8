using Microsoft.Extensions.Logging;
using S3BucketClient.Modules.Mounting.Application.DTO;
using S3BucketClient.Modules.Mounting.Application.Interactors;
using S3BucketClient.Modules.Mounting.Resources;
using S3BucketClient.Shared.Modularity;
using S3BucketClient.Shared.UI;

namespace S3BucketClient.Modules.Mounting.Application.Services;

/// <summary>
/// The mounts this process currently holds. Manual and automatic mounts share the one list, so whatever reads
/// it — the Mounts section, the tray, quitting — sees both.
/// </summary>
public sealed class ActiveMountsService : IShutdownParticipant
{
    private readonly MountInteractor _mountInteractor;
    private readonly ILogger<ActiveMountsService> _logger;
    /// <summary>
    /// Guards only _mounts. Changed is raised outside the lock.
    /// </summary>
    private readonly Lock _lock = new();
    private readonly List<ActiveMount> _mounts = new();

    /// <summary>
    /// Initializes a new instance of the <see cref="ActiveMountsService"/> class.
    /// </summary>
    public ActiveMountsService(MountInteractor mountInteractor, ILogger<ActiveMountsService> logger)
    {
        _mountInteractor = mountInteractor;
        _logger = logger;
    }

    /// <summary>
    /// Raised whenever the list changes, including when a mount ends on its own and is dropped from it.
    /// </summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Gets a snapshot of the current mounts.
    /// </summary>
    public IReadOnlyList<ActiveMount> Mounts
    {
        get
        {
            lock (_lock)
            {
                // This copy is taken under the lock, so callers can iterate it while mounts are
                // added or removed. UnmountAllAsync relies on that.
                return _mounts.ToList();
            }
        }
    }

    /// <summary>
    /// Mounts a connection, keeping the mount alive until it is unmounted or ends.
    /// </summary>
    public async Task<ActiveMount> MountAsync(
        string connectionIdOrName,
        string? mountPoint,
        string? adapterName,
        bool readOnly,
        DateTimeOffset? pointInTime = null,
        CancellationToken cancellationToken = default)
    {
        var mount = await _mountInteractor.MountAsync(
            connectionIdOrName,
            mountPoint,
            adapterName,
            readOnly,
            pointInTime,
            cancellationToken);

        // A mount joins the list only after the interactor succeeds. A thrown mount leaves the
        // list unchanged.
        lock (_lock)
        {
            _mounts.Add(mount);
        }

        Changed?.Invoke(this, EventArgs.Empty);
        // Not awaited, because the watcher lasts as long as the mount does.
        _ = WatchAsync(mount);

        return mount;
    }

    /// <summary>
    /// Unmounts one of the active mounts.
    /// </summary>
    public async Task UnmountAsync(ActiveMount mount)
    {
        // Remove is the single claim on a mount. Whichever of this method and WatchAsync removes
        // it first disposes it, and the other returns. A repeated unmount is a no-op.
        if (!Remove(mount))
        {
            return;
        }

        try
        {
            await mount.DisposeAsync();
        }
        finally
        {
            // The mount is already off the list, so Changed fires even when disposal throws. The
            // exception still reaches the caller.
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Builds the quit warning, or <c>null</c> when nothing is mounted.
    /// </summary>
    public string? GetExitWarning()
    {
        var count = Mounts.Count;
        return count == 0
            ? null
            : Plural.Format(
                count,
                Strings.ExitWarning_One, Strings.ExitWarning_Few, Strings.ExitWarning_Many);
    }

    /// <inheritdoc/>
    public Task ShutdownAsync()
    {
        return UnmountAllAsync();
    }

    /// <summary>
    /// Unmounts everything — on quit, mounts that would outlive the process make no sense.
    /// </summary>
    public async Task UnmountAllAsync()
    {
        // Each failure is logged and the loop continues, so one bad mount doesn't keep the rest
        // mounted.
        foreach (var mount in Mounts)
        {
            try
            {
                await UnmountAsync(mount);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unmounting {Location} failed.", mount.Location);
            }
        }
    }

    private async Task WatchAsync(ActiveMount mount)
    {
        try
        {
            // A faulted session is logged and then cleaned up like one that ended normally.
            await mount.Session.Completion;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "The mount at {Location} stopped with an error.", mount.Location);
        }

        if (!Remove(mount))
        {
            return;
        }

        try
        {
            await mount.DisposeAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Cleaning up the mount at {Location} failed.", mount.Location);
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    private bool Remove(ActiveMount mount)
    {
        lock (_lock)
        {
            return _mounts.Remove(mount);
        }
    }
}
