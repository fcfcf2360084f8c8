/*
 * Wraps one active mount for display, passing its connection, location, adapter, read-only and
 * encryption details straight through and adding whether it was auto-mounted. The caller supplies
 * the open and unmount actions as callbacks, and this class exposes them as commands.
 */
using System;
using System.Globalization;
using System.Reactive;
using System.Threading.Tasks;
using ReactiveUI;
using ReactiveUI.Primitives;
using S3BucketClient.Modules.Mounting.Application.DTO;
using S3BucketClient.Shared.UI;
using S3BucketClient.Modules.Mounting.Resources;

namespace S3BucketClient.Modules.Mounting.UI.ViewModels;

public sealed class ActiveMountViewModel : ViewModelBase
{
    public ActiveMountViewModel(ActiveMount mount, bool isAutoMounted,
                                Func<ActiveMount, Task> onOpen, Func<ActiveMount, Task> onUnmount)
    {
        Mount = mount;
        IsAutoMounted = isAutoMounted;

        // Each command hands this same mount back to the caller's callback, and while a call is
        // still running the command reports that it cannot execute.
        OpenCommand = ReactiveCommand.CreateFromTask(() => onOpen(Mount));
        UnmountCommand = ReactiveCommand.CreateFromTask(() => onUnmount(Mount));
    }

    public ActiveMount Mount { get; }

    public string ConnectionName => Mount.ConnectionName;

    public string Location => Mount.Location;

    public string AdapterName => Mount.AdapterName;

    public bool IsReadOnly => Mount.IsReadOnly;

    public bool IsAutoMounted { get; }

    public bool IsEncrypted => Mount.IsEncrypted;

    /// <summary>
    /// Empty when the mount has no point in time; otherwise the time is converted to local time and
    /// written as year-month-day hour:minute in 24-hour form with invariant digits, then placed
    /// into the localized badge text.
    /// </summary>
    public string PointInTimeDisplay =>
        Mount.PointInTime is { } pit
            ? string.Format(Strings.PointInTimeBadge, pit.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture))
            : "";

    public ReactiveCommand<RxVoid, RxVoid> OpenCommand { get; }

    public ReactiveCommand<RxVoid, RxVoid> UnmountCommand { get; }
}
