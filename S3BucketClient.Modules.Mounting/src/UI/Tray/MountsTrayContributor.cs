/*
 * Builds the mounts part of the tray menu and its status text from two sources: the active mounts
 * held by ActiveMountsService and the saved automatic mounts tracked by AutoMountService. Each
 * menu click starts an async action through Run, which logs any failure rather than letting it
 * leave the click handler. The caller rebuilds the menu through BuildMenuItems, and Changed, which
 * tells it to do so, is raised only when the automatic mounts service reports a change.
 */
using Avalonia.Controls;
using Microsoft.Extensions.Logging;
using ReactiveUI.Primitives;
using S3BucketClient.Modules.Mounting.Application.DTO;
using S3BucketClient.Modules.Mounting.Application.Services;
using S3BucketClient.Modules.Mounting.Resources;
using S3BucketClient.Modules.Mounting.UI.ViewModels;
using S3BucketClient.Shared.Modularity;
using S3BucketClient.Shared.UI;
using S3BucketClient.Shared.UI.Dialogs;
using System.Threading;

namespace S3BucketClient.Modules.Mounting.UI.Tray;

/// <summary>
/// Contributes the mount entries to the tray menu.
/// </summary>
public sealed class MountsTrayContributor : ITrayContributor
{
    private readonly ActiveMountsService _activeMounts;
    private readonly AutoMountService _autoMounts;
    private readonly DialogService _dialogService;
    private readonly ILogger<MountsTrayContributor> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="MountsTrayContributor"/> class.
    /// </summary>
    public MountsTrayContributor(
        ActiveMountsService activeMounts,
        AutoMountService autoMounts,
        DialogService dialogService,
        ILogger<MountsTrayContributor> logger)
    {
        _activeMounts = activeMounts;
        _autoMounts = autoMounts;
        _dialogService = dialogService;
        _logger = logger;

        // Forwards automatic mount changes as this contributor's own Changed, so the tray
        // refreshes when an entry's status moves.
        _autoMounts.Changed += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <inheritdoc/>
    public event EventHandler? Changed;

    /// <inheritdoc/>
    public string? Status
    {
        get
        {
            var mounted = _activeMounts.Mounts.Count;
            var summary = mounted == 0
                ? Strings.TrayStatusNone
                : Plural.Format(mounted, Strings.TrayStatus_One, Strings.TrayStatus_Few, Strings.TrayStatus_Many);

            // Example: two active mounts and one failed automatic mount give the plural two-mount
            // summary, then " · " and the failed text formatted with 1.
            var failed = _autoMounts.States.Count(state => state.Status == AutoMountStatus.Failed);
            return failed == 0 ? summary : $"{summary} · {string.Format(Strings.TrayFailed, failed)}";
        }
    }

    /// <inheritdoc/>
    public IReadOnlyList<NativeMenuItemBase> BuildMenuItems()
    {
        // Read once so the per-mount entries and the unmount-all check below work from the same
        // snapshot.
        var mounts = _activeMounts.Mounts;
        // The Status getter always returns a string, so the first item is a disabled line showing
        // the same text as the tray status.
        var items = new List<NativeMenuItemBase> { new NativeMenuItem(Status!) { IsEnabled = false } };

        foreach (var mount in mounts)
        {
            var open = new NativeMenuItem(Strings.Open);
            open.Click += (_, _) => Run(() => OpenAsync(mount));

            var unmount = new NativeMenuItem(Strings.Unmount);
            unmount.Click += (_, _) => Run(() => _activeMounts.UnmountAsync(mount));

            items.Add(new NativeMenuItem($"{mount.ConnectionName} — {mount.Location}")
            {
                Menu = new NativeMenu { Items = { open, unmount } },
            });
        }

        // Automatic mounts that are mounting or already mounted are left out, so only the other
        // entries, failed ones included, appear, and clicking one starts that mount.
        foreach (var state in _autoMounts.States.Where(state => state.Status is not
            (AutoMountStatus.Mounting or AutoMountStatus.Mounted)))
        {
            var entry = new NativeMenuItem(string.Format(
                state.Status == AutoMountStatus.Failed ? Strings.TrayMountFailedEntry : Strings.TrayMountEntry,
                state.ConnectionName,
                state.Entry.MountPoint));
            // Only the id is captured, so the click mounts whichever entry holds that id when it
            // runs.
            var id = state.Entry.Id;
            entry.Click += (_, _) => Run(() => _autoMounts.MountAsync(id, CancellationToken.None));
            items.Add(entry);
        }

        if (mounts.Count > 0)
        {
            var all = new NativeMenuItem(Strings.TrayUnmountAll);
            all.Click += (_, _) => Run(_activeMounts.UnmountAllAsync);
            items.Add(all);
        }

        return items;
    }

    private async Task OpenAsync(ActiveMount mount)
    {
        // A location that ToUri cannot turn into a URI makes Open do nothing.
        if (MountsViewModel.ToUri(mount.Location) is { } uri)
        {
            await _dialogService.OpenUrl.Handle(uri).ToTask();
        }
    }

    /// <summary>
    /// async void because click handlers cannot await it; the catch keeps a failed action from
    /// escaping the handler and logs it instead.
    /// </summary>
    private async void Run(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "A tray action on mounts failed.");
        }
    }
}
