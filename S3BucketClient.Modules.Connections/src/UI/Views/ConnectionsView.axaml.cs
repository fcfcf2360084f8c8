/*
 * Avalonia code-behind for a ReactiveUI user control whose view model type is
 * ConnectionsViewModel.
 */
using Avalonia.Markup.Xaml;
using ReactiveUI.Avalonia;
using S3BucketClient.Modules.Connections.UI.ViewModels;

namespace S3BucketClient.Modules.Connections.UI.Views;

// View for ConnectionsViewModel.
public partial class ConnectionsView : ReactiveUserControl<ConnectionsViewModel>
{
    public ConnectionsView()
    {
        // Loads the paired .axaml markup; the control's named elements exist only after this call.
        InitializeComponent();
    }
}
