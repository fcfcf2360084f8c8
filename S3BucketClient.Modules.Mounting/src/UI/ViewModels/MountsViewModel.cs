using System.Collections.ObjectModel;
using System.Reactive.Disposables;
using Avalonia.Threading;
using Evnolix.Licensing;
using ReactiveUI;
using ReactiveUI.Primitives;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Modules.Licensing.Contracts;
using S3BucketClient.Modules.Mounting.Application.DTO;
using S3BucketClient.Modules.Mounting.Application.Interactors;
using S3BucketClient.Modules.Mounting.Application.Services;
using S3BucketClient.Modules.Mounting.Contracts;
using S3BucketClient.Shared.UI;
using S3BucketClient.Shared.UI.Dialogs;

namespace S3BucketClient.Modules.Mounting.UI.ViewModels;

/// <summary>
/// Mounting tool: mounts a connection's data set as a local volume.
/// </summary>
public sealed class MountsViewModel : ViewModelBase, IRoutableViewModel, IActivatableViewModel
{
    private readonly IBucketConnectionCatalog _connectionCatalog;
    private readonly MountInteractor _mountInteractor;
    private readonly ActiveMountsService _activeMounts;
    private readonly AutoMountService _autoMounts;
    private readonly DialogService _dialogService;
    private readonly ILicenseEntitlements<LicenseFeatures> _licenseEntitlements;

    public ViewModelActivator Activator { get; } = new();

    public MountsViewModel(
        IScreen hostScreen,
        IBucketConnectionCatalog connectionCatalog,
        MountInteractor mountInteractor,
        ActiveMountsService activeMounts,
        AutoMountService autoMounts,
        DialogService dialogService,
        ILicenseEntitlements<LicenseFeatures> licenseEntitlements)
    {
        HostScreen = hostScreen;
        _connectionCatalog = connectionCatalog;
        _mountInteractor = mountInteractor;
        _activeMounts = activeMounts;
        _autoMounts = autoMounts;
        _dialogService = dialogService;
        _licenseEntitlements = licenseEntitlements;

        // A point-in-time mount needs a date but not a time; a missing time becomes midnight.
        // IsBusy keeps the command disabled while a mount is running.
        var canMount = this.WhenAnyValue(
            mounts => mounts.SelectedConnection,
            mounts => mounts.SelectedAdapter,
            mounts => mounts.IsBusy,
            mounts => mounts.IsMountingLicensed,
            mounts => mounts.IsPointInTime,
            mounts => mounts.PointInTimeDate,
            (connection, adapter, isBusy, isLicensed, isPointInTime, date) =>
                connection != null && adapter != null && !isBusy && isLicensed &&
                (!isPointInTime || date.HasValue));
        MountCommand = ReactiveCommand.CreateFromTask(MountAsync, canMount);
        LoadCommand = ReactiveCommand.CreateFromTask(LoadAsync);
        LoadCommand.ThrownExceptions.Subscribe(error => ErrorText = error.Message);

        // Any change to the connection or the implementation overwrites MountPoint with a new
        // suggestion, replacing whatever was typed. Both must be non-null.
        this.WhenAnyValue(
                mounts => mounts.SelectedConnection,
                mounts => mounts.SelectedAdapter)
            .Subscribe(selection =>
            {
                if (selection.Property1 is { } connection && selection.Property2 is { } chosenAdapter)
                {
                    MountPoint = chosenAdapter.Adapter.SuggestMountPoint(connection.Name);
                }
            });

        // This runs on every activation, so the lists are reloaded each time. The handler is
        // detached on deactivation, so repeated activations never attach it more than once.
        this.WhenActivated(disposables =>
        {
            // Load settings and populate lists when the view is activated
            LoadCommand.Execute().Subscribe(_ => { }, _ => { }).DisposeWith(disposables);

            _autoMounts.Changed += OnActiveMountsChanged;
            Disposable.Create(() => _autoMounts.Changed -= OnActiveMountsChanged)
                .DisposeWith(disposables);
        });
    }

    #region Properties

    /// <inheritdoc />
    public string UrlPathSegment => "mounts";

    /// <inheritdoc />
    public IScreen HostScreen { get; }

    /// <summary>
    /// Gets the command that mounts the selected connection.
    /// </summary>
    public ReactiveCommand<RxVoid, RxVoid> MountCommand { get; }

    /// <summary>
    /// Gets the command that loads the settings and populates the lists.
    /// </summary>
    public ReactiveCommand<RxVoid, RxVoid> LoadCommand { get; }

    /// <summary>
    /// Gets the connections that can be mounted.
    /// </summary>
    public ObservableCollection<BucketConnectionSummary> Connections { get; } = new();

    /// <summary>
    /// Gets the mount implementations that are available on the current platform.
    /// </summary>
    public ObservableCollection<AdapterOptionViewModel> AvailableAdapters { get; } = new();

    /// <summary>
    /// Gets every registered mount implementation, available or not, for the settings view.
    /// </summary>
    public ObservableCollection<AdapterOptionViewModel> AllAdapters { get; } = new();

    /// <summary>
    /// Gets the volumes the application currently has mounted.
    /// </summary>
    public ObservableCollection<ActiveMountViewModel> ActiveMounts { get; } = new();

    /// <summary>
    /// Gets the saved automount entries.
    /// </summary>
    public ObservableCollection<AutoMountViewModel> AutoMounts { get; } = new();

    /// <summary>
    /// Gets or sets the connection to mount.
    /// </summary>
    public BucketConnectionSummary? SelectedConnection
    {
        get;
        set
        {
            this.RaiseAndSetIfChanged(ref field, value);
            // CanUsePointInTime is computed from SelectedConnection, so it has to be raised by
            // hand here.
            this.RaisePropertyChanged(nameof(CanUsePointInTime));

            // Switching to a FileServer connection clears a pending point-in-time choice. Through
            // the IsPointInTime setter, this also re-enables the read-only and auto-mount
            // checkboxes. With no connection selected, point in time stays allowed.
            if (!CanUsePointInTime)
            {
                // Only bucket data sets are recoverable. Reset on connection change.
                IsPointInTime = false;
            }
        }
    }

    /// <summary>
    /// Gets whether the data set can be mounted at a point in time. FileServer connections
    /// cannot.
    /// </summary>
    public bool CanUsePointInTime =>
        SelectedConnection is not { } connection || !FileServers.IsFileServer(connection.Provider);

    /// <summary>
    /// Gets or sets the mount implementation.
    /// </summary>
    public AdapterOptionViewModel? SelectedAdapter
    {
        get;
        set
        {
            this.RaiseAndSetIfChanged(ref field, value);
            this.RaisePropertyChanged(nameof(MountPointHint));
        }
    }

    /// <summary>
    /// Gets the hint for the mount point field: the selected implementation's own form,
    /// or the generic mount point label when none is selected.
    /// </summary>
    public string MountPointHint => SelectedAdapter?.Adapter.MountPointHint ?? Resources.Strings.MountPoint;

    /// <summary>
    /// Gets or sets the mount point.
    /// </summary>
    public string MountPoint { get; set => this.RaiseAndSetIfChanged(ref field, value); } = string.Empty;

    /// <summary>
    /// Gets or sets whether the volume is mounted read-only.
    /// </summary>
    public bool IsReadOnly { get; set => this.RaiseAndSetIfChanged(ref field, value); }

    /// <summary>
    /// Gets or sets whether the connection is saved for automount at login.
    /// </summary>
    public bool IsAutoMount { get; set => this.RaiseAndSetIfChanged(ref field, value); }

    /// <summary>
    /// Gets or sets whether the mount shows the data set as it was at a chosen time.
    /// Implies a read-only mount; cannot be automounted.
    /// </summary>
    public bool IsPointInTime
    {
        get;
        set
        {
            this.RaiseAndSetIfChanged(ref field, value);
            this.RaisePropertyChanged(nameof(CanChooseReadOnly));
            this.RaisePropertyChanged(nameof(CanChooseAutoMount));

            // The default applies only when no date has been chosen yet. Turning the option off
            // and on again keeps the earlier choice.
            if (value && PointInTimeDate is null)
            {
                // Default to the current moment, local.
                var now = DateTime.Now;
                PointInTimeDate = now.Date;
                // Seconds are dropped, so the default has minute precision, the same as the time
                // field.
                PointInTimeTime = new TimeSpan(now.Hour, now.Minute, 0);
            }
        }
    }

    /// <summary>
    /// Gets whether the read-only checkbox may be changed; a point-in-time mount is
    /// read-only by definition.
    /// </summary>
    public bool CanChooseReadOnly => !IsPointInTime;

    /// <summary>
    /// Gets whether the auto-mount checkbox may be changed; a point-in-time mount
    /// cannot be automounted.
    /// </summary>
    public bool CanChooseAutoMount => !IsPointInTime;

    /// <summary>
    /// Gets or sets the chosen point in time's date, in the user's local time. The
    /// mount itself records the universal equivalent.
    /// </summary>
    public DateTime? PointInTimeDate
    {
        get;
        // Only the date part is stored, so a picker value that carries a time cannot shift the
        // result. The time of day lives in PointInTimeTime.
        set => this.RaiseAndSetIfChanged(ref field, value?.Date);
    }

    /// <summary>
    /// Gets or sets the chosen point in time's time of day, in the user's local time.
    /// </summary>
    public TimeSpan? PointInTimeTime { get; set => this.RaiseAndSetIfChanged(ref field, value); }

    /// <summary>
    /// Gets whether point-in-time browsing is unlocked.
    /// </summary>
    public bool IsPointInTimeLicensed { get; private set => this.RaiseAndSetIfChanged(ref field, value); } = true;

    /// <summary>
    /// Gets whether mounting is unlocked.
    /// </summary>
    public bool IsMountingLicensed
    {
        get;
        private set
        {
            this.RaiseAndSetIfChanged(ref field, value);
            this.RaisePropertyChanged(nameof(LicenseNotice));
        }
    } = true;

    /// <summary>
    /// Gets the notice about unlocking mounting, or an empty string.
    /// </summary>
    public string LicenseNotice =>
        IsMountingLicensed
            ? string.Empty
            : string.Format(Resources.Strings.LicenseNotice, LicenseFeatures.ActivationHint);

    /// <summary>
    /// Gets whether an operation is in progress.
    /// </summary>
    public bool IsBusy { get; private set => this.RaiseAndSetIfChanged(ref field, value); }

    /// <summary>
    /// Gets the error text to display, if any.
    /// </summary>
    public string? ErrorText { get; private set => this.RaiseAndSetIfChanged(ref field, value); }

    #endregion

    #region Commands

    /// <summary>
    /// Loads the connections, the mount implementations and the current mounts.
    /// </summary>
    private async Task LoadAsync()
    {
        var license = await _licenseEntitlements.GetAsync();
        IsMountingLicensed = license.CanMount;
        IsPointInTimeLicensed = license.CanBrowsePointInTime;

        var connections = await _connectionCatalog.GetSummariesAsync();
        // The id is captured before the list is rebuilt, so the same connection is selected again
        // if it still exists. Otherwise the first one is used, or null when the catalog is empty.
        var selectedId = SelectedConnection?.Id;

        Connections.Clear();

        foreach (var connection in connections)
        {
            Connections.Add(connection);
        }

        // This goes through the setter, so a FileServer selection also resets IsPointInTime.
        SelectedConnection = Connections.FirstOrDefault(connection => connection.Id == selectedId)
                             ?? Connections.FirstOrDefault();

        var adapters = _mountInteractor.GetAdapters();

        AllAdapters.Clear();
        AvailableAdapters.Clear();

        foreach (var (adapter, availability) in adapters)
        {
            var option = new AdapterOptionViewModel(adapter, availability);

            AllAdapters.Add(option);

            if (option.IsAvailable)
            {
                AvailableAdapters.Add(option);
            }
        }

        // An existing choice is kept. Otherwise the first available implementation is selected, or
        // null when none is available, which keeps MountCommand disabled.
        SelectedAdapter ??= AvailableAdapters.FirstOrDefault();

        // Must finish before the rebuild, because RefreshActiveMounts reads the automount states
        // and IsAutoMounted.
        await _autoMounts.RefreshAsync();
        RefreshActiveMounts();
    }

    /// <summary>
    /// Mounts the selected connection, optionally saving it for automount.
    /// </summary>
    private async Task MountAsync()
    {
        if (SelectedConnection is not { } connection || SelectedAdapter is not { } adapter)
        {
            return;
        }

        IsBusy = true;
        ErrorText = null;

        try
        {
            var mounted = await _activeMounts.MountAsync(
                connection.Id.ToString(),
                MountPoint.Trim(),
                adapter.Name,
                IsReadOnly || IsPointInTime,
                SelectedPointInTime());

            // A point-in-time mount is never saved for automount, even if IsAutoMount was checked
            // before point in time was turned on.
            if (IsAutoMount && !IsPointInTime)
            {
                await _autoMounts.AddAsync(mounted, adapter.Name);
            }
        }
        catch (Exception error) when (error is InvalidOperationException or ArgumentException or FileSystemException
                                          or IOException or PlatformNotSupportedException)
        {
            ErrorText = error.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Opens a mounted volume in the file manager or the browser.
    /// </summary>
    private async Task OpenAsync(ActiveMount mount)
    {
        if (ToUri(mount.Location) is { } uri)
        {
            await _dialogService.OpenUrl.Handle(uri).ToTask();
        }
    }

    /// <summary>
    /// Unmounts a volume.
    /// </summary>
    private async Task UnmountAsync(ActiveMount mount)
    {
        IsBusy = true;
        ErrorText = null;

        try
        {
            await _activeMounts.UnmountAsync(mount);
        }
        catch (Exception error)
        {
            // Every failure is caught here and shown together with the mount's location.
            ErrorText = string.Format(Resources.Strings.UnmountFailed, mount.Location, error.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Mounts a saved automount entry.
    /// </summary>
    private async Task MountSavedAsync(AutoMountState state)
    {
        IsBusy = true;
        ErrorText = null;

        try
        {
            // Errors are not caught here. They propagate to the caller after IsBusy is cleared.
            await _autoMounts.MountAsync(state.Entry.Id);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Removes a saved automount entry.
    /// </summary>
    private async Task RemoveSavedAsync(AutoMountState state)
    {
        ErrorText = null;

        try
        {
            await _autoMounts.RemoveAsync(state.Entry.Id);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            ErrorText = error.Message;
        }
    }

    /// <summary>
    /// Refreshes the mount lists when the active set changes.
    /// </summary>
    private void OnActiveMountsChanged(object? sender, EventArgs e) =>
        Dispatcher.UIThread.Post(RefreshActiveMounts);

    /// <summary>
    /// Rebuilds the active-mount and auto-mount view model lists.
    /// </summary>
    private void RefreshActiveMounts()
    {
        // Both lists are rebuilt from scratch. Each active mount's automount flag reflects the
        // state at the time of this rebuild.
        ActiveMounts.Clear();

        foreach (var mount in _activeMounts.Mounts)
        {
            ActiveMounts.Add(new ActiveMountViewModel(mount, _autoMounts.IsAutoMounted(mount), OpenAsync, UnmountAsync));
        }

        AutoMounts.Clear();

        foreach (var state in _autoMounts.States)
        {
            AutoMounts.Add(new AutoMountViewModel(state, MountSavedAsync, RemoveSavedAsync));
        }
    }

    #endregion

    /// <summary>
    /// Resolves the selected date and time as UTC, or null for a current mount.
    /// </summary>
    private DateTimeOffset? SelectedPointInTime() =>
        IsPointInTime && PointInTimeDate is { } date
            ? new DateTimeOffset(
                    DateTime.SpecifyKind(date.Date + (PointInTimeTime ?? TimeSpan.Zero), DateTimeKind.Local))
                .ToUniversalTime()
            : null;

    /// <summary>
    /// Resolves an open action's target: an http or https URI as-is, otherwise the
    /// location is treated as a local filesystem path and converted to a file URI.
    /// Null if that conversion fails. A bare drive letter ('x:') gets its separator, so
    /// <see cref="Path.GetFullPath(string)"/> resolves the drive root rather than the
    /// drive's current directory.
    /// </summary>
    internal static Uri? ToUri(string location)
    {
        if (Uri.TryCreate(location, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https")
        {
            return uri;
        }

        var path = location is [_, ':'] ? location + Path.DirectorySeparatorChar : location;
        return Uri.TryCreate(Path.GetFullPath(path), UriKind.Absolute, out var fileUri) ? fileUri : null;
    }
}
