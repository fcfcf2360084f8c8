using Evnolix.Licensing;
using ReactiveUI;
using ReactiveUI.Primitives;
using S3BucketClient.Shared.UI;

namespace S3BucketClient.Modules.Licensing.UI.ViewModels;

/// <summary>
/// Surfaces the licensing UI inside an app via the
/// <see cref="ISettingsSection"/> slot. It wraps
/// <see cref="Evnolix.Licensing.UI.LicenseViewModel"/> and activates it together
/// with this view model.
/// </summary>
public sealed class LicenseViewModel : ViewModelBase, ISettingsSection, IActivatableViewModel
{
	public ViewModelActivator Activator { get; } = new();

	/// <summary>
	/// Inner licensing view model, bound by <c>LicenseView</c>.
	/// </summary>
	public Evnolix.Licensing.UI.LicenseViewModel License { get; }

	public LicenseViewModel(ILicenseManager licenseManager, Evnolix.Licensing.UI.ILicenseDialogs dialogs)
	{
		// Built once per instance and reused across every activation.
		License = new Evnolix.Licensing.UI.LicenseViewModel(licenseManager, dialogs);
		this.WhenActivated(disposables =>
		{
			// Ties the inner model's activation to this one, so its subscriptions end when this
			// view model deactivates.
			License.Activate().DisposeWith(disposables);
		});
	}

	public string Header => Resources.Strings.Header;
}
