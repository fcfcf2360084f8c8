/*
 * Declares enums for operation type, lifecycle state and list filtering, and an interface for
 * describing and performing drops onto a pane or outside it.
 */
using System.Runtime.CompilerServices;
using System.Reactive;
using System.Threading.Tasks;
using ReactiveUI;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Modules.Browser.Application.Services;
using ReactiveUI.Avalonia;
namespace S3BucketClient.Modules.Browser.UI.ViewModels;

public enum OperationKind
{
    Upload,
    Download,
    Copy,
    Delete,
    Restore,
    Sync
}

public enum OperationState
{
    /// <summary>
    /// Zero value, so an unset state reads as Queued.
    /// </summary>
    Queued,
    Running,
    Succeeded,
    Failed,
    Cancelled
}

public enum OperationFilter
{
    All,
    Running,
    Failed,
    Succeeded
}

public interface IPaneDropHandler
{
    string DescribeDrop(PaneDropRequest request);
    Task DropAsync(PaneDropRequest request);
    /// <summary>
    /// Takes a drag payload and a local directory rather than a drop request.
    /// </summary>
    Task DropOutsideAsync(PaneDragPayload payload, string localDirectory);
}
