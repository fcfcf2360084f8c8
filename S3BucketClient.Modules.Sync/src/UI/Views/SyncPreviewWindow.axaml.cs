/*
 * Hosts the sync preview model in a window, starts its loading once the window opens, and closes
 * when the model asks.
 */
using System.Reactive.Linq;

using ReactiveUI.Avalonia;

using S3BucketClient.Modules.Sync.UI.ViewModels;

namespace S3BucketClient.Modules.Sync.UI.Views;

public partial class SyncPreviewWindow : ReactiveWindow<SyncPreviewViewModel>
{
    public SyncPreviewWindow()
    {
        InitializeComponent();
    }

    public SyncPreviewWindow(SyncPreviewViewModel viewModel)
        : this()
    {
        DataContext = viewModel;

        // Only the first close request is handled, and its value becomes the window's dialog
        // result.
        viewModel.CloseRequested.Take(1).Subscribe(executed => Close(executed));

        // Execute only runs the command once subscribed.
        Opened += (_, _) => viewModel.LoadCommand.Execute().Subscribe();
    }
}
