/*
 * Shows a drop-down of the view model's connections when the add-tab button is clicked, and
 * choosing one runs the view model's add-remote-tab command with that connection.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using ReactiveUI.Avalonia;
using ReactiveUI.Primitives;
using S3BucketClient.Modules.Browser.UI.ViewModels;

namespace S3BucketClient.Modules.Browser.UI.Views;

public partial class BrowserView : ReactiveUserControl<BrowserViewModel>
{
    public BrowserView()
    {
        InitializeComponent();
        AddRemoteTabButton.Click += OnAddRemoteTabClick;
    }

    private void OnAddRemoteTabClick(object? sender, RoutedEventArgs e)
    {
        var viewModel = ViewModel;
        if (viewModel is null) return;

        // The menu is rebuilt on every click, so it lists the connections present at that moment.
        var menu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        foreach (var connection in viewModel.Connections)
        {
            var item = new MenuItem { Header = connection.Name };
            // Execute returns an observable that does nothing until it is subscribed.
            item.Click += (_, _) => viewModel.AddRemoteTabCommand.Execute(connection).Subscribe();
            menu.Items.Add(item);
        }
        menu.ShowAt(AddRemoteTabButton);
    }
}
