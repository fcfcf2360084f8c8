/*
 * Wires the settings feature into the host by registering the interactor, a JSON-file settings
 * repository and a behavior-settings adapter as singletons, and the settings view model and view
 * as transient. It also supplies one menu entry that points at the view model type. A static
 * helper reads the saved file directly, without the container, to apply the stored language, and
 * leaves the default locale in place on any failure.
 */
using Microsoft.Extensions.DependencyInjection;
using S3BucketClient.Modules.Settings.Application.Interactors;
using S3BucketClient.Modules.Settings.Contracts;
using S3BucketClient.Modules.Settings.Domain.Repository;
using S3BucketClient.Modules.Settings.Infrastructure.Persistence.Repository;
using S3BucketClient.Modules.Settings.Infrastructure.System;
using S3BucketClient.Modules.Settings.Resources;
using S3BucketClient.Modules.Settings.UI.ViewModels;
using S3BucketClient.Modules.Settings.UI.Views;
using S3BucketClient.Shared.Modularity;
using S3BucketClient.Shared.Persistence;
using S3BucketClient.Shared.UI;

namespace S3BucketClient.Modules.Settings;

public class SettingsModule : IModule
{
    public void RegisterServices(IServiceCollection services)
    {
        services.AddSingleton<SettingsInteractor>();
        // The factory fixes the file path at registration, and ApplySavedLanguage reads the same
        // path.
        services.AddSingleton<IAppSettingsRepository>(_ =>
            new JsonAppSettingsRepository(AppPaths.SettingsFilePath));
        services.AddSingleton<IAppBehaviorSettingsProvider, AppBehaviorSettingsAdapter>();
    }

    public void RegisterViews(IServiceCollection services)
    {
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<ReactiveUI.Binding.IViewFor<SettingsViewModel>, SettingsView>();
    }

    public IEnumerable<MenuEntry> GetMenuEntries() =>
    [
        new MenuEntry(Strings.MenuSettings, "Icon.Settings3Line", typeof(SettingsViewModel))
    ];

    /// <summary>
    /// Loads the saved language setting and applies it to translations.
    /// </summary>
    public static void ApplySavedLanguage()
    {
        try
        {
            var repo = new JsonAppSettingsRepository(AppPaths.SettingsFilePath);
            // This blocks until the async read finishes, so the language is applied before the
            // method returns.
            var settings = repo.GetAsync(CancellationToken.None).GetAwaiter().GetResult();
            UiLanguages.Apply(settings.Language);
        }
        catch
        {
            // ignore errors, default locale stays
        }
    }
}
