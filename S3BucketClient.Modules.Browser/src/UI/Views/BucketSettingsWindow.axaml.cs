/*
 * Hosts the bucket settings view model in a window that closes on the first close request and
 * starts loading once it opens.
 */
using Avalonia.Controls;
using ReactiveUI.Avalonia;
using ReactiveUI.Primitives;
using S3BucketClient.Modules.Browser.UI.ViewModels;

namespace S3BucketClient.Modules.Browser.UI.Views;

public partial class BucketSettingsWindow : ReactiveWindow<BucketSettingsViewModel>
{
	public BucketSettingsWindow() => InitializeComponent();

	public BucketSettingsWindow(BucketSettingsViewModel viewModel) : this()
	{
		DataContext = viewModel;
		viewModel.CloseRequested.Take(1).Subscribe(_ => Close());
		// ReactiveCommand.Execute only runs the command when subscribed, so this empty Subscribe
		// starts the load.
		Opened += (_, _) => viewModel.LoadCommand.Execute().Subscribe();
	}
}
