using Avalonia.Markup.Xaml;
using ReactiveUI.Avalonia;
using S3BucketClient.Modules.Sync.UI.ViewModels;

namespace S3BucketClient.Modules.Sync.UI.Views;

/// <summary>
/// Code-behind for SyncView.
/// </summary>
public partial class SyncView : ReactiveUserControl<SyncViewModel>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="SyncView"/> class.
    /// </summary>
    public SyncView()
    {
        // Loads the XAML layout; without this call the view shows nothing.
        InitializeComponent();
    }
}
