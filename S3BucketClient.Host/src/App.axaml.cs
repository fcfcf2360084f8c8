using System.Collections.Concurrent;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ReactiveUI.Primitives;
using S3BucketClient.Host.Resources;
using S3BucketClient.Host.UI.ViewModels;
using S3BucketClient.Host.UI.Views;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.Settings.Contracts;
using S3BucketClient.Shared.Modularity;
using S3BucketClient.Shared.System.Autostart;
using S3BucketClient.Shared.System.Updates;
using S3BucketClient.Shared.UI;
using S3BucketClient.Shared.UI.Dialogs;

namespace S3BucketClient.Host;

public class App : Application
{
    private readonly CancellationTokenSource _lifetime = new();

    /// <summary>The application's services; set by <see cref="Program.BuildAvaloniaApp"/> when the UI backend starts.</summary>
    public static IServiceProvider Services { get; set; } = null!;
    private TrayIconController? _tray;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // Hooked up first, so errors raised by the rest of startup are caught.
        SetUpErrorHandling(App.Services.GetRequiredService<ErrorPresenter>());

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var shellViewModel = App.Services.GetRequiredService<ShellViewModel>();
            shellViewModel.SelectedEntry = PickStartPage(shellViewModel);

            var window = new ShellView { DataContext = shellViewModel };
            App.Services.GetRequiredService<MainWindowAccessor>().Current = window;

            _tray = CreateTray(desktop, window);
            if (_tray is not null)
            {
                // closing the window only hides it to the tray; the application exits from the tray menu
                desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                window.CanHideToTray = true;
            }

            // started by the operating system (the autostart arguments), the application stays in the tray
            // instead of opening the window
            if (_tray is null || !AutostartArguments.IsStartInTray(desktop.Args!))
            {
                // Without a tray the window always opens, since nothing else could bring it back.
                desktop.MainWindow = window;
            }

            desktop.Exit += (_, _) =>
            {
                // Cancels any startup participants still running before the tray is disposed.
                _lifetime.Cancel();
                _tray?.Dispose();
            };

            // Neither task is awaited. Both catch their own errors, so startup is not held up.
            CheckForUpdatesOnStartupAsync(window);
            RunStartupParticipantsAsync(_lifetime.Token);
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <remarks>
    /// The tray is a user convenience and must never take the application down: if it
    /// cannot be created it is simply skipped.
    /// </remarks>
    private static TrayIconController? CreateTray(IClassicDesktopStyleApplicationLifetime desktop, ShellView window)
    {
        try
        {
            return new TrayIconController(
                App.Services.GetServices<ITrayContributor>(),
                showWindow: () =>
                {
                    // Started in the tray, the window was never made MainWindow; it becomes
                    // MainWindow on first show.
                    desktop.MainWindow ??= window;
                    window.ShowFromTray();
                },
                exit: () => window.ExitAsync());
        }
        catch (Exception exception)
        {
            App.Services.GetRequiredService<ILogger<App>>().LogWarning(exception, "The tray icon could not be created.");
            return null;
        }
    }

    /// <remarks>
    /// Every <see cref="IStartupParticipant"/> always runs (a module choosing not to run is the module's own business),
    /// each on the thread pool so a slow or hanging participant cannot delay the window or the others.
    /// </remarks>
    private static async Task RunStartupParticipantsAsync(CancellationToken cancellationToken)
    {
        var logger = App.Services.GetRequiredService<ILogger<App>>();
        // ToList resolves all participants on the calling thread before any of them starts.
        await Task.WhenAll(App.Services.GetServices<IStartupParticipant>().ToList().Select(participant =>
            Task.Run(async () =>
            {
                try
                {
                    await participant.StartAsync(cancellationToken);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    // shutting down
                }
                catch (Exception exception)
                {
                    logger.LogError(exception, "Starting {Participant} failed.", participant.GetType().Name);
                }
            })));
    }

    /// <remarks>
    /// Best-effort: silence when the check is disabled or when it fails. When an update is found,
    /// the user is asked whether to open its download page.
    /// </remarks>
    private static async Task CheckForUpdatesOnStartupAsync(Window window)
    {
        try
        {
            var settings = await Services.GetRequiredService<IAppBehaviorSettingsProvider>().GetAsync(CancellationToken.None);
            if (!settings.IsAutoCheckForUpdates)
            {
                return;
            }

            var result = await Services.GetRequiredService<UpdateCheckService>().CheckForUpdatesAsync();
            var dialogService = Services.GetRequiredService<DialogService>();
            // A malformed DownloadUrl makes new Uri throw, which the catch below silences.
            if (result is { IsUpdateAvailable: true, LatestVersion: not null, DownloadUrl: not null })
            {
                // When the app started in the tray, the window may still be hidden, so the
                // question waits until the user opens it.
                await WaitUntilOpenedAsync(window);

                if (await dialogService.Confirm.Handle(new(Strings.UpdateAvailableTitle,
                    string.Format(Strings.UpdateAvailableMessage, result.LatestVersion, result.CurrentVersion)))
                    .ToTask())
                {
                    await dialogService.OpenUrl.Handle(new Uri(result.DownloadUrl)).ToTask();
                }
            }
        }
        catch (Exception)
        {
            // the update check is an enhancement, never an error
        }
    }

    /// <remarks>
    /// A confirmation dialog can only open on a shown window.
    /// </remarks>
    private static Task WaitUntilOpenedAsync(Window window)
    {
        // An already shown window will not raise Opened again, so waiting on it would never
        // finish.
        if (window.IsVisible)
        {
            return Task.CompletedTask;
        }

        var opened = new TaskCompletionSource();

        void OnWindowOpened(object? sender, EventArgs e)
        {
            // Unsubscribes so the handler runs only once.
            window.Opened -= OnWindowOpened;
            opened.TrySetResult();
        }

        window.Opened += OnWindowOpened;
        return opened.Task;
    }

    /// <remarks>
    /// The first entry is the default while connections exist; otherwise the Connections page (or the first
    /// entry when there is none), so the user can add one. The connection lookup is synchronous but runs on
    /// the thread pool, so it cannot deadlock startup on the UI thread.
    /// </remarks>
    private static MenuEntry PickStartPage(ShellViewModel shellViewModel)
    {
        var hasConnections = Task.Run(() => Services.GetRequiredService<IBucketConnectionCatalog>()
            .GetSummariesAsync()).GetAwaiter().GetResult().Count > 0;

        return hasConnections
            ? shellViewModel.MenuEntries[0]
            : shellViewModel.MenuEntries.FirstOrDefault(entry => entry.ViewModelType == typeof(S3BucketClient.Modules.Connections.UI.ViewModels.ConnectionsViewModel)) ?? shellViewModel.MenuEntries[0];
    }

    private static void SetUpErrorHandling(ErrorPresenter errorPresenter)
    {
        Dispatcher.UIThread.UnhandledExceptionFilter += (_, e) => e.RequestCatch = true;  // let it reach the handler below instead of crashing right away
        Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            // Marked handled so the application keeps running after the dialog.
            e.Handled = true;
            errorPresenter.Show(e.Exception, "UI thread");
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            // Background errors are only logged; they are never escalated or shown in a dialog.
            e.SetObserved();
            Services.GetRequiredService<ILogger<App>>().LogError(e.Exception, "Unobserved background task error.");
        };
    }
}

internal sealed class ErrorPresenter
{
    private readonly DialogService _dialogService;
    private readonly ILogger<ErrorPresenter> _logger;
    private int _isShowing;

    public ErrorPresenter(DialogService dialogService, ILogger<ErrorPresenter> logger)
    {
        _dialogService = dialogService;
        _logger = logger;
    }

    public void Show(Exception exception, string source)
    {
        _logger.LogError(exception, "Unhandled error ({Source}).", source);

        // Only one error dialog is open at a time. An error arriving while one is open is logged
        // but not shown.
        if (Interlocked.Exchange(ref _isShowing, 1) == 1)
        {
            return;
        }

        // Show may be called off the UI thread, so the dialog is raised on the UI thread.
        Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                await _dialogService.Confirm.Handle(new ConfirmationRequest(Strings.ErrorTitle, exception.Message)) .ToTask();
            }
            catch (Exception)
            {
                // the dialog itself failed; the error has already been logged above
            }
            finally
            {
                // Reset even when the dialog fails, or no later error would ever be shown.
                Interlocked.Exchange(ref _isShowing, 0);
            }
        });
    }
}
