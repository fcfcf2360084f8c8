/*
 * Defines the drag-and-drop data format that carries file pane entry payloads.
 */
using Avalonia.Controls;
using Avalonia.Input;
using S3BucketClient.Modules.Browser.UI.ViewModels;

namespace S3BucketClient.Modules.Browser.UI.Views;

public partial class FilePaneView : UserControl
{
    /// <summary>
    /// Being an in-process format, this payload is only exchanged within this application.
    /// </summary>
    internal static readonly DataFormat<PaneDragPayload> EntriesFormat =
        DataFormat.CreateInProcessFormat<PaneDragPayload>("S3BucketClient.PaneEntries");
}
