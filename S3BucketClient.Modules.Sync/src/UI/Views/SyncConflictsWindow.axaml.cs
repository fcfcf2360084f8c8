using Avalonia.Controls;
using ReactiveUI.Avalonia;
using ReactiveUI.Primitives;
using S3BucketClient.Modules.Sync.UI.ViewModels;

namespace S3BucketClient.Modules.Sync.UI.Views;

/// <summary>
/// Lists a job's recorded conflicts and settles them one by one.
/// </summary>
public partial class SyncConflictsWindow : ReactiveWindow<SyncConflictsViewModel>
{
    public SyncConflictsWindow()
    {
        InitializeComponent();
    }

    public SyncConflictsWindow(SyncConflictsViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
        // Only the first close request closes the window.
        viewModel.CloseRequested.Take(1).Subscribe(_ => Close());
        // The load starts each time the window opens.
        Opened += (_, _) => viewModel.LoadCommand.Execute().Subscribe();
    }
}
