using Avalonia.Markup.Xaml;
using ReactiveUI.Avalonia;
using S3BucketClient.Modules.Settings.UI.ViewModels;

namespace S3BucketClient.Modules.Settings.UI.Views;

// View for SettingsViewModel: the options, then the sections other modules contribute.
public partial class SettingsView : ReactiveUserControl<SettingsViewModel>
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
