using Avalonia.Markup.Xaml;
using ReactiveUI.Avalonia;
using S3BucketClient.Modules.Mounting.UI.ViewModels;

namespace S3BucketClient.Modules.Mounting.UI.Views;

/// <summary>
/// Code-behind for MountsView.
/// </summary>
public partial class MountsView : ReactiveUserControl<MountsViewModel>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="MountsView"/> class.
    /// </summary>
    public MountsView()
    {
        InitializeComponent();
    }
}
