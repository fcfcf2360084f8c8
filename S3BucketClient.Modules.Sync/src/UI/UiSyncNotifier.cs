/*
 * Shows a sync event to the user as an app notification, choosing its severity from the event kind
 * and its title from the job name.
 */
using S3BucketClient.Modules.Sync.Application.Abstractions;
using S3BucketClient.Modules.Sync.Resources;
using S3BucketClient.Shared.UI;

namespace S3BucketClient.Modules.Sync.UI;

public sealed class UiSyncNotifier : ISyncNotifier
{
    private readonly INotificationService _notifications;

    public UiSyncNotifier(INotificationService notifications)
    {
        _notifications = notifications;
    }

    public void Notify(SyncNotificationKind kind, string jobName, string message)
    {
        // Only Error and Paused get their own level; any other kind shows as a success.
        var level = kind switch
        {
            SyncNotificationKind.Error => NotificationLevel.Error,
            SyncNotificationKind.Paused => NotificationLevel.Warning,
            _ => NotificationLevel.Success,
        };

        // The title is the localized NotificationTitle format string with the job name inserted.
        _notifications.Show(level, string.Format(Strings.NotificationTitle, jobName), message);
    }
}
