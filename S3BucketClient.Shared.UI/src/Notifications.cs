using Avalonia.Controls.Notifications;
using Avalonia.Threading;

namespace S3BucketClient.Shared.UI;

public enum NotificationLevel
{
    Information,
    Success,
    Warning,
    Error,
}

/// <summary>Shows short notices to the user; callable from any thread.</summary>
public interface INotificationService
{
    void Show(NotificationLevel level, string title, string message);
}

/// <summary>
/// Shows notices as toasts in the main window. Without a main window nothing is shown.
/// </summary>
public sealed class WindowNotificationService(MainWindowAccessor windowAccessor) : INotificationService
{
    private WindowNotificationManager? _manager;
    private Avalonia.Controls.Window? _managerWindow;

    public void Show(NotificationLevel level, string title, string message) =>
        Dispatcher.UIThread.Post(() =>
        {
            var window = windowAccessor.Current;
            if (window is null) return;

            // One manager per window; a new main window gets its own.
            if (_manager is null || !ReferenceEquals(_managerWindow, window))
            {
                _manager = new WindowNotificationManager(window);
                _managerWindow = window;
            }

            _manager.Show(new Notification(title, message, level switch
            {
                NotificationLevel.Success => NotificationType.Success,
                NotificationLevel.Warning => NotificationType.Warning,
                NotificationLevel.Error => NotificationType.Error,
                _ => NotificationType.Information,
            }));
        });
}
