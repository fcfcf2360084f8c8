using System;
using Avalonia.Controls;
using ReactiveUI;
using ReactiveUI.Avalonia;
using ReactiveUI.Primitives;
using S3BucketClient.Modules.Browser.UI.ViewModels;

namespace S3BucketClient.Modules.Browser.UI.Views;

/// <summary>
/// Dialog for viewing and editing an object's metadata as key/value pairs.
/// </summary>
public partial class MetadataWindow : ReactiveWindow<MetadataViewModel> {
    /// <summary>
    /// Initializes a new instance of the <see cref="MetadataWindow"/> class.
    /// </summary>
    public MetadataWindow() {
        this.InitializeComponent();
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="MetadataWindow"/> class bound to a view model.
    /// </summary>
    /// <param name="viewModel">The metadata view model.</param>
    public MetadataWindow(MetadataViewModel viewModel)
        : this() {
        this.DataContext = viewModel;
        // Only the first close request is honoured, and the saved flag becomes the dialog result
        // handed back to whoever awaits the window.
        _ = viewModel.CloseRequested.Take(1).Subscribe(saved => this.Close(saved));
        // Execute() does nothing until subscribed, so the empty Subscribe is what starts the load.
        this.Opened += (_, _) => _ = viewModel.LoadCommand.Execute().Subscribe();
    }
}
