using Microsoft.Extensions.Logging;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Modules.Mounting.Application.DTO;
using S3BucketClient.Modules.Mounting.Domain.Entities;
using S3BucketClient.Modules.Mounting.Domain.Repositories;
using S3BucketClient.Modules.Mounting.Resources;
using S3BucketClient.Shared.UI;

namespace S3BucketClient.Modules.Mounting.Application.Services;

/// <summary>
/// Remounts configured mounts automatically whenever the application starts up.
/// A failed attempt leaves the mount in the list, so it is retried on the next start.
/// </summary>
public sealed class AutoMountService : IStartupParticipant
{
    private readonly IAutoMountRepository _repository;
    private readonly ActiveMountsService _activeMounts;
    private readonly IBucketConnectionCatalog _connectionCatalog;
    private readonly ILogger<AutoMountService> _logger;
    /// <summary>
    /// Guards _entries, _progress and _connectionNames; it cannot be held across an await.
    /// </summary>
    private readonly Lock _lock = new();
    /// <summary>
    /// Serializes RefreshAsync across its awaits, so two loads cannot both see _isLoaded as false.
    /// </summary>
    private readonly SemaphoreSlim _loadLock = new(1, 1);
    /// <summary>
    /// Keyed by AutoMount id; an entry with no record is reported as Waiting.
    /// </summary>
    private readonly Dictionary<Guid, (AutoMountStatus Status, string? Error)> _progress = [];
    private List<AutoMount> _entries = [];
    private Dictionary<string, string> _connectionNames = new();
    private bool _isLoaded;

    public AutoMountService(
        IAutoMountRepository repository,
        ActiveMountsService activeMounts,
        IBucketConnectionCatalog connectionCatalog,
        ILogger<AutoMountService> logger)
    {
        _repository = repository;
        _activeMounts = activeMounts;
        _connectionCatalog = connectionCatalog;
        _logger = logger;
        // Forwarded so listeners recompute States when any mount starts or stops.
        _activeMounts.Changed += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Delays between two attempts when mounting a point did not succeed yet.
    /// </summary>
    public IReadOnlyList<TimeSpan> RetryDelays { get; init; } =
    [
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(15),
        TimeSpan.FromSeconds(30),
        TimeSpan.FromSeconds(60),
    ];

    /// <summary>
    /// Raised whenever the configuration or the mount state changed.
    /// </summary>
    public event EventHandler? Changed;

    /// <summary>
    /// The configured auto-mounted points with their current state.
    /// </summary>
    public IReadOnlyList<AutoMountState> States
    {
        get
        {
            // Read once so every entry is compared against the same list.
            var mounts = _activeMounts.Mounts;
            lock (_lock)
                return _entries.Select(entry => ToState(entry, mounts)).ToList();
        }
    }

    /// <summary>
    /// Loads the configuration and attempts to mount not yet mounted points, retrying with delays.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        await RefreshAsync(cancellationToken);
        List<AutoMount> entries;
        lock (_lock)
            entries = [.. _entries];

        // Entries retry in parallel, so one entry's delays never hold back another. TryMountAsync
        // returns failures instead of throwing, so this completes even when mounts fail.
        await Task.WhenAll(entries.Select(entry => MountWithRetriesAsync(entry, cancellationToken)));
    }

    /// <summary>
    /// Reloads the configured points from the storage.
    /// </summary>
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        await _loadLock.WaitAsync(cancellationToken);
        try
        {
            // once the points are loaded the storage is not read again
            IReadOnlyList<AutoMount>? loadedEntries = _isLoaded ? null : await _repository.GetAllAsync(cancellationToken);
            var connections = await _connectionCatalog.GetSummariesAsync(cancellationToken);

            lock (_lock)
            {
                if (loadedEntries is not null)
                {
                    _entries = [.. loadedEntries];
                    _isLoaded = true;
                }
                // Names are reloaded on every call, unlike the entries. ToDictionary throws if two
                // summaries share an id.
                _connectionNames = connections.ToDictionary(connection => connection.Id.ToString(), connection => connection.Name);
            }
        }
        finally
        {
            _loadLock.Release();
        }

        // Raised after both locks are released, so handlers may call back into this service.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Mounts the configured point immediately.
    /// </summary>
    /// <param name="id">The auto mount identifier.</param>
    public async Task MountAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var entry = Find(id);
        if (entry is not null)
            await TryMountAsync(entry, cancellationToken);
    }

    /// <summary>
    /// Configures a point so it is automatically mounted on the next application start.
    /// An existing configuration for the same connection and mount path is replaced.
    /// </summary>
    public async Task AddAsync(ActiveMount mount, string adapterName, CancellationToken cancellationToken = default)
    {
        // Makes sure the stored entries are loaded first; otherwise the save below would overwrite
        // storage with only the new entry.
        await RefreshAsync(cancellationToken);
        List<AutoMount> entries;
        lock (_lock)
        {
            // Matches ignores adapter and read-only flag, so a new adapter or access mode replaces
            // the old entry.
            _entries.RemoveAll(entry => Matches(entry, mount));
            _entries.Add(new AutoMount
            {
                ConnectionId = mount.ConnectionId,
                MountPoint = mount.MountPoint,
                AdapterName = adapterName,
                IsReadOnly = mount.IsReadOnly,
            });
            entries = [.. _entries];
        }

        await _repository.SaveAllAsync(entries, cancellationToken);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Removes the automatic mounting of a point. It does not unmount a currently mounted point.
    /// </summary>
    /// <param name="id">The auto mount identifier.</param>
    public async Task RemoveAsync(Guid id, CancellationToken cancellationToken = default)
    {
        List<AutoMount> entries;
        lock (_lock)
        {
            // An unknown id returns without saving or raising Changed.
            if (_entries.RemoveAll(entry => entry.Id == id) == 0)
                return;
            // Drops the progress so a stale Failed or Mounting state does not linger.
            _progress.Remove(id);
            entries = [.. _entries];
        }

        await _repository.SaveAllAsync(entries, cancellationToken);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Returns true when the given mount is configured to be automatically mounted on the next start.
    /// </summary>
    public bool IsAutoMounted(ActiveMount mount)
    {
        lock (_lock)
            return _entries.Any(entry => Matches(entry, mount));
    }

    private async Task MountWithRetriesAsync(AutoMount entry, CancellationToken cancellationToken)
    {
        for (var attempt = 0; ; attempt++)
        {
            var failure = await TryMountAsync(entry, cancellationToken);
            // With four delays this allows at most five attempts: after attempt index 3 waits its
            // 60 s, attempt 4 is the last, about 110 s after the first.
            if (failure is null || !IsWorthRetrying(failure) || attempt >= RetryDelays.Count)
                break;

            try
            {
                await Task.Delay(RetryDelays[attempt], cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation during a wait ends the loop quietly instead of faulting StartAsync.
                break;
            }

            // the point may have been removed or mounted in the meantime
            if (Find(entry.Id) is null || IsMounted(entry))
                break;
        }
    }

    private async Task<Exception?> TryMountAsync(AutoMount entry, CancellationToken cancellationToken)
    {
        // An already mounted point counts as success and leaves its progress untouched.
        if (IsMounted(entry))
            return null;

        SetProgress(entry.Id, AutoMountStatus.Mounting);
        try
        {
            await _activeMounts.MountAsync(entry.ConnectionId, entry.MountPoint, entry.AdapterName, entry.IsReadOnly, cancellationToken: cancellationToken);
            SetProgress(entry.Id, AutoMountStatus.Mounted);
            return null;
        }
        catch (Exception error)
        {
            _logger.LogWarning(error, "Mounting connection {Connection} at {MountPoint} automatically failed.", entry.ConnectionId, entry.MountPoint);
            SetProgress(entry.Id, AutoMountStatus.Failed, error.Message);
            // The error is returned, not thrown, so the caller decides whether to retry.
            return error;
        }
    }

    /// <summary>
    /// Errors which will not go away by themselves - a missing license, a
    /// non-available adapter, a missing or wrong access and bad credentials - are
    /// not retried. Connection problems and transient failures when mounting the
    /// file system are retried.
    /// </summary>
    private static bool IsWorthRetrying(Exception error) => error is not
        (Evnolix.Licensing.LicenseLimitReachedException or InvalidOperationException or ArgumentException or PlatformNotSupportedException or OperationCanceledException
            or FileSystemException { Error: FileSystemError.AccessDenied });

    /// <summary>
    /// Reads _connectionNames and _progress, so callers must hold _lock.
    /// </summary>
    private AutoMountState ToState(AutoMount entry, IReadOnlyList<ActiveMount> mounts)
    {
        // A connection missing from the catalog is shown as deleted rather than by its id.
        var connectionName = _connectionNames.GetValueOrDefault(entry.ConnectionId) ?? Strings.DeletedConnection;
        // An active mount always wins over the recorded progress.
        var mount = mounts.FirstOrDefault(candidate => Matches(entry, candidate));
        if (mount is not null)
            return new AutoMountState(entry, connectionName, AutoMountStatus.Mounted, null, mount);

        // Progress says Mounted but no active mount matches, so it was unmounted since; shown as
        // Unmounted.
        var (status, error) = _progress.GetValueOrDefault(entry.Id, (AutoMountStatus.Waiting, null));
        return new AutoMountState(entry, connectionName,
            status == AutoMountStatus.Mounted ? AutoMountStatus.Unmounted : status,
            error, null);
    }

    private bool IsMounted(AutoMount entry) => _activeMounts.Mounts.Any(mount => Matches(entry, mount));

    private AutoMount? Find(Guid id)
    {
        lock (_lock)
            return _entries.FirstOrDefault(entry => entry.Id == id);
    }

    private void SetProgress(Guid id, AutoMountStatus status, string? error = null)
    {
        lock (_lock)
            _progress[id] = (status, error);

        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Point-in-time mounts never match, so a snapshot at the same path does not count as the auto
    /// mount. Paths compare case-insensitively, connection ids exactly.
    /// </summary>
    private static bool Matches(AutoMount entry, ActiveMount mount) =>
        !mount.PointInTime.HasValue &&
        entry.ConnectionId == mount.ConnectionId &&
        string.Equals(entry.MountPoint, mount.MountPoint, StringComparison.OrdinalIgnoreCase);
}
