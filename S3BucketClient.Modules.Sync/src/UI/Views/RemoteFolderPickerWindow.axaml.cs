/*
 * Dialog for the remote folder picker view model: it loads folders when opened, runs the open
 * command on double tap, closes with the first path the view model requests, and disposes the view
 * model after closing.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using ReactiveUI.Avalonia;
using ReactiveUI.Primitives;
using S3BucketClient.Modules.Sync.UI.ViewModels;

namespace S3BucketClient.Modules.Sync.UI.Views;

public partial class RemoteFolderPickerWindow : ReactiveWindow<RemoteFolderPickerViewModel>
{
    public RemoteFolderPickerWindow() => InitializeComponent();

    public RemoteFolderPickerWindow(RemoteFolderPickerViewModel viewModel) : this()
    {
        DataContext = viewModel;

        viewModel.CloseRequested.Take(1).Subscribe(path =>
        {
            // An empty path closes the window with a null result.
            Close(path.Length == 0 ? null : path);
        });

        Opened += (_, _) => viewModel.LoadCommand.Execute().Subscribe();
        Closed += (_, _) => viewModel.Dispose();
    }

    private void OnDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Does nothing if the DataContext holds another type.
        if (DataContext is RemoteFolderPickerViewModel vm)
            vm.OpenCommand.Execute().Subscribe();
    }
}
