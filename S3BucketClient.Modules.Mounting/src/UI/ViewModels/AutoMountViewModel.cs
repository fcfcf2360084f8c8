/*
 * Presents one configured auto-mount entry, deriving its flags and status text from the state's
 * status, error and entry settings. Each property reads the state on every access rather than
 * caching it. The caller supplies the mount and remove callbacks, and both commands pass this view
 * model's state to them.
 */
using System;
using System.Reactive;
using System.Threading.Tasks;
using ReactiveUI;
using ReactiveUI.Primitives;
using S3BucketClient.Modules.Mounting.Application.DTO;
using S3BucketClient.Shared.UI;
using S3BucketClient.Modules.Mounting.Resources;

namespace S3BucketClient.Modules.Mounting.UI.ViewModels;

public sealed class AutoMountViewModel : ViewModelBase
{
    public AutoMountViewModel(AutoMountState state, Func<AutoMountState, Task> onMount, Func<AutoMountState, Task> onRemove)
    {
        State = state;

        MountCommand = ReactiveCommand.CreateFromTask(() => onMount(State));
        RemoveCommand = ReactiveCommand.CreateFromTask(() => onRemove(State));
    }

    public AutoMountState State { get; }

    public string ConnectionName => State.ConnectionName;

    public string MountPoint => State.Entry.MountPoint;

    /// <summary>
    /// An entry with a null adapter name is shown as "auto".
    /// </summary>
    public string AdapterName => State.Entry.AdapterName ?? "auto";

    public bool IsReadOnly => State.Entry.IsReadOnly;

    public bool IsMounted => State.Status == AutoMountStatus.Mounted;

    public bool IsFailed => State.Status == AutoMountStatus.Failed;

    /// <summary>
    /// Mounting is offered in every status except Mounting and Mounted, so failed, unmounted and
    /// waiting entries can be tried again.
    /// </summary>
    public bool CanMount => State.Status is not (AutoMountStatus.Mounting or AutoMountStatus.Mounted);

    public string? Error => State.Error;

    public bool HasError => !string.IsNullOrEmpty(State.Error);

    /// <summary>
    /// Any status without its own arm shows the waiting text.
    /// </summary>
    public string StatusDisplay => State.Status switch
    {
        AutoMountStatus.Mounted    => Strings.StatusMounted,
        AutoMountStatus.Mounting   => Strings.StatusMounting,
        AutoMountStatus.Failed     => Strings.StatusFailed,
        AutoMountStatus.Unmounted  => Strings.StatusUnmounted,
        _                          => Strings.StatusWaiting
    };

    public ReactiveCommand<RxVoid, RxVoid> MountCommand { get; }

    public ReactiveCommand<RxVoid, RxVoid> RemoveCommand { get; }
}
