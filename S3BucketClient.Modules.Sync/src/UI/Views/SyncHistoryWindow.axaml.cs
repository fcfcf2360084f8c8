using Avalonia.Controls;
using ReactiveUI.Avalonia;
using ReactiveUI.Primitives;
using S3BucketClient.Modules.Sync.UI.ViewModels;

namespace S3BucketClient.Modules.Sync.UI.Views;

/// <summary>
/// Exposes read-only synchronization history and recorded problems.
/// </summary>
public partial class SyncHistoryWindow : ReactiveWindow<SyncHistoryViewModel>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="SyncHistoryWindow"/> class for XAML loading.
    /// </summary>
    public SyncHistoryWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="SyncHistoryWindow"/> class.
    /// </summary>
    /// <param name="viewModel">The synchronization history view model.</param>
    public SyncHistoryWindow(SyncHistoryViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
        // Only the first close request closes the window; later signals are ignored.
        viewModel.CloseRequested.Take(1).Subscribe(_ => Close());
        // Execute returns a cold observable, so the load only runs because of Subscribe; it starts
        // each time the window opens.
        Opened += (_, _) => viewModel.LoadCommand.Execute().Subscribe();
    }
}
