using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ReactiveUI;
using ReactiveUI.Avalonia;
using ReactiveUI.Primitives;
using S3BucketClient.Modules.Browser.UI.ViewModels;

namespace S3BucketClient.Modules.Browser.UI.Views;

/// <summary>Modal window for editing a bucket's ACL grant rows.</summary>
public partial class PermissionsWindow : ReactiveWindow<PermissionsViewModel>
{
    /// <summary>Initializes a new instance of the <see cref="PermissionsWindow" /> class.</summary>
    public PermissionsWindow() => this.InitializeComponent(loadXaml: true);

    /// <summary>Initializes a new instance of the <see cref="PermissionsWindow" /> class.</summary>
    /// <param name="viewModel">View model driving this window.</param>
    public PermissionsWindow(PermissionsViewModel viewModel)
        : this()
    {
        // Grant rows read IsIdle through the window's DataContext cast to PermissionsViewModel, so
        // the DataContext must be this view model. ReactiveWindow also keeps ViewModel in step
        // with it.
        this.DataContext = viewModel;

        // Close with the save result.
        _ = viewModel.CloseRequested.Take(1).Subscribe(saved => this.Close(saved));

        // Fetch the grants once the window is shown.
        this.Opened += (_, _) => viewModel.LoadCommand.Execute().Subscribe();
    }
}
