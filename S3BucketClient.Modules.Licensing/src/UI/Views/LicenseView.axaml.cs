/*
 * Avalonia user control typed to LicenseViewModel through ReactiveUI; it only loads its markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ReactiveUI.Avalonia;
using S3BucketClient.Modules.Licensing.UI.ViewModels;

namespace S3BucketClient.Modules.Licensing.UI.Views;

public partial class LicenseView : ReactiveUserControl<LicenseViewModel>
{
    public LicenseView()
    {
        // Builds the controls declared in the markup.
        InitializeComponent();
    }
}
