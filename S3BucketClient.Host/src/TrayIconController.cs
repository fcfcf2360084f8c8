/*
 * Shows a single tray icon whose native menu and tooltip are rebuilt from contributors sorted by
 * their Order. The menu runs from a show-window item and separator, through each contributor's
 * items each followed by a separator, down to an exit item. The tooltip is the app name followed
 * by each contributor's non-null status. Contributor Changed events are coalesced into one posted
 * UI-thread rebuild. Dispose unsubscribes from them and hides the icon.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Threading;
using S3BucketClient.Host.Resources;
using S3BucketClient.Shared.UI;

namespace S3BucketClient.Host;

/// <summary>
/// Manages tray icon lifecycle, menu and tooltip based on module-provided tray contributors.
/// </summary>
internal sealed class TrayIconController : IDisposable
{
    private const string AppName = "S3 Bucket Client";

    private readonly TrayIcon _trayIcon;
    private readonly IReadOnlyList<ITrayContributor> _contributors;
    private readonly Action _showWindow;
    private readonly Action _exit;
    private bool _isRefreshQueued;

    /// <summary>
    /// Initializes a new instance of the <see cref="TrayIconController"/> class.
    /// </summary>
    /// <param name="contributors">Module-provided tray menu contributors.</param>
    /// <param name="showWindow">Callback used to show/focus the main window.</param>
    /// <param name="exit">Callback used to exit the application.</param>
    public TrayIconController(IEnumerable<ITrayContributor> contributors, Action showWindow, Action exit)
    {
        // Materialized once, so every later rebuild and tooltip uses this order and this fixed
        // set.
        _contributors = contributors.OrderBy(contributor => contributor.Order).ToList();
        _showWindow = showWindow;
        _exit = exit;

        _trayIcon = new TrayIcon
        {
            Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://S3BucketClient/Assets/app-icon.ico"))),
            ToolTipText = AppName,
            Menu = new NativeMenu(),
            IsVisible = true
        };

        _trayIcon.Clicked += (_, _) => _showWindow();

        foreach (var contributor in _contributors)
            contributor.Changed += OnContributorChanged;

        // A null current application throws here, because the null-forgiving operator only
        // silences the warning.
        Application.Current!.SetValue(TrayIcon.IconsProperty, new TrayIcons { _trayIcon });
        // Populates the menu and tooltip before any Changed event arrives.
        Refresh();
    }

    /// <inheritdoc />
    public void Dispose()
    {
        foreach (var contributor in _contributors)
            contributor.Changed -= OnContributorChanged;

        _trayIcon.IsVisible = false;
        _trayIcon.Dispose();
    }

    private void OnContributorChanged(object? sender, EventArgs e)
    {
        // Several Changed events raised before the posted callback runs produce only one Refresh.
        if (_isRefreshQueued) return;
        _isRefreshQueued = true;
        Dispatcher.UIThread.Post(() =>
        {
            // Cleared before Refresh so that a change raised during the rebuild queues another
            // pass.
            _isRefreshQueued = false;
            Refresh();
        });
    }

    private void Refresh()
    {
        var menu = _trayIcon.Menu!;
        // Rebuilt from scratch each time, so BuildMenuItems is called again on every refresh.
        menu.Items.Clear();

        // System-owned top item.
        var showWindowItem = new NativeMenuItem(Strings.TrayShowWindow);
        showWindowItem.Click += (_, _) => _showWindow();
        menu.Items.Add(showWindowItem);
        menu.Items.Add(new NativeMenuItemSeparator());

        foreach (var contributor in _contributors)
        {
            foreach (var item in contributor.BuildMenuItems())
                menu.Items.Add(item);
            // Added after the last contributor too, so Exit is always preceded by a separator;
            // with no contributors the menu is Show, separator, Exit.
            menu.Items.Add(new NativeMenuItemSeparator());
        }

        // System-owned bottom item.
        var exitItem = new NativeMenuItem(Strings.TrayExit);
        exitItem.Click += (_, _) => _exit();
        menu.Items.Add(exitItem);

        var statuses = _contributors
            .Select(contributor => contributor.Status)
            .OfType<string>()
            .ToList();

        _trayIcon.ToolTipText = statuses.Count == 0
            ? AppName
            : AppName + Environment.NewLine + string.Join(Environment.NewLine, statuses);
    }
}
