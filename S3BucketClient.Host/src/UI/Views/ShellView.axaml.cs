using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using S3BucketClient.Host.Resources;
using S3BucketClient.Host.UI.ViewModels;
using S3BucketClient.Modules.Settings.Contracts;
using S3BucketClient.Shared.UI.Dialogs;

namespace S3BucketClient.Host.UI.Views;

/// <summary>
/// The main window: the modules' menu entries and the routed page. Closing it hides it to the tray when
/// a tray exists and the user chose so; otherwise it exits the application through <see cref="ExitAsync"/>.
/// </summary>
public partial class ShellView : Window
{
    private bool _isExiting;

    public ShellView()
    {
        InitializeComponent();
    }

    /// <summary>Set by App when a tray icon exists that can bring the window back.</summary>
    public bool CanHideToTray { get; set; }

    private ShellViewModel ViewModel => (ShellViewModel)DataContext!;

    public void ShowFromTray()
    {
        Show();
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        // The closes that Shutdown itself or the operating system start go through.
        if (_isExiting || e.CloseReason is WindowCloseReason.ApplicationShutdown or WindowCloseReason.OSShutdown)
            return;

        e.Cancel = true;
        _ = HideOrExitAsync();
    }

    private async Task HideOrExitAsync()
    {
        var isCloseToTray = false;
        if (CanHideToTray)
        {
            try
            {
                isCloseToTray = (await App.Services.GetRequiredService<IAppBehaviorSettingsProvider>()
                    .GetAsync(CancellationToken.None)).IsCloseToTray;
            }
            catch (Exception exception)
            {
                App.Services.GetRequiredService<ILogger<ShellView>>().LogWarning(exception, "Reading the close-to-tray setting failed.");
            }
        }

        if (isCloseToTray)
            Hide();
        else
            await ExitAsync();
    }

    /// <summary>
    /// Asks before exiting when a shutdown participant warns (e.g. transfers running, buckets mounted),
    /// lets every participant shut down, then ends the application. Handles its own errors.
    /// </summary>
    public async Task ExitAsync()
    {
        if (_isExiting)
            return;

        var logger = App.Services.GetRequiredService<ILogger<ShellView>>();
        try
        {
            var participants = ViewModel.GetShutdownParticipants();
            var warnings = participants.Select(participant => participant.GetExitWarning()).OfType<string>().ToList();
            if (warnings.Count > 0)
            {
                // A confirmation needs a shown window; exiting from the tray may find it hidden.
                ShowFromTray();
                var confirmed = await ViewModel.DialogService.Confirm.Handle(
                    new ConfirmationRequest(Strings.ExitTitle, string.Join(Environment.NewLine, warnings), IsDestructive: true));
                if (!confirmed)
                    return;
            }

            _isExiting = true;
            ShutdownOverlay.IsVisible = true;
            await Task.WhenAll(participants.Select(async participant =>
            {
                try
                {
                    await participant.ShutdownAsync();
                }
                catch (Exception exception)
                {
                    logger.LogError(exception, "Shutting down {Participant} failed.", participant.GetType().Name);
                }
            }));
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "Exit failed.");
            _isExiting = true;
        }

        if (_isExiting)
        {
            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
                desktop.Shutdown();
            else
                Close();
        }
    }
}
