using Evnolix.Licensing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI.Binding;
using S3BucketClient.Modules.Licensing.Contracts;
using S3BucketClient.Modules.Licensing.UI;
using S3BucketClient.Modules.Licensing.UI.ViewModels;
using S3BucketClient.Modules.Licensing.UI.Views;
using S3BucketClient.Shared.Modularity;
using S3BucketClient.Shared.Persistence;
using S3BucketClient.Shared.UI;

namespace S3BucketClient.Modules.Licensing;

/// <summary>
/// Wires up licensing and entitlements: the licensing services (<see cref="Evnolix.Licensing"/>),
/// the <see cref="LicenseFeatures"/> mapping from the license status, and the License section of the settings screen.
/// </summary>
public sealed class LicensingModule : IModule
{
    // The "Licensing" configuration section is the single source of the licensing server configuration.
    private const string ConfigurationSection = "Licensing";

    // Machine-id input is salted so the fingerprint isn't the same across products.
    private const string MachineIdSalt = "S3BucketClient.License.v1:";

    /// <inheritdoc />
    public void RegisterServices(IServiceCollection services)
    {
        services.AddLicensing(
            (sp, options) =>
            {
                var section = sp.GetRequiredService<IConfiguration>().GetSection(ConfigurationSection);
                // Fail loudly when the section is absent; binding a missing section would leave
                // the options at their defaults.
                if (!section.Exists())
                {
                    throw new InvalidOperationException($"The \"{ConfigurationSection}\" configuration section is missing.");
                }

                // Bind first, then set the salt and file path, so values in configuration cannot
                // override them.
                section.Bind(options);
                options.MachineIdSalt = MachineIdSalt;
                options.LicenseFilePath = AppPaths.LicenseFilePath;
            })
            .AddEntitlements(status => status.IsLicensed ? LicenseFeatures.Pro : LicenseFeatures.Free);

        // Routes the package's progress, confirmation and link requests through the app's dialogs.
        services.AddSingleton<Evnolix.Licensing.UI.ILicenseDialogs, LicenseDialogs>();
    }

    /// <inheritdoc />
    public void RegisterViews(IServiceCollection services)
    {
        // Transient, so each resolution yields a fresh view model.
        services.AddTransient<ISettingsSection, LicenseViewModel>();
        services.AddTransient<IViewFor<LicenseViewModel>, LicenseView>();
    }
}
