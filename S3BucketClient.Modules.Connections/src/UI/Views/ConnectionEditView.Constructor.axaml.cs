/*
 * Builds the connection edit view as a ReactiveUI control typed to ConnectionEditViewModel.
 */
using Avalonia.Markup.Xaml;
using ReactiveUI.Avalonia;
using S3BucketClient.Modules.Connections.UI.ViewModels;

namespace S3BucketClient.Modules.Connections.UI.Views;

public partial class ConnectionEditView : ReactiveUserControl<ConnectionEditViewModel>
{
    public ConnectionEditView()
    {
        // Loads the matching XAML markup into this control; without it the view stays empty.
        AvaloniaXamlLoader.Load(this);
    }
}
