using Avalonia;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using ReactiveUI.Avalonia.Splat;
using ReactiveUI.Builder;
using S3BucketClient.Adapters.Fuse;
using S3BucketClient.Adapters.MacFuse;
using S3BucketClient.Adapters.WebDav;
using S3BucketClient.Adapters.WinFsp;
using S3BucketClient.Host.UI.ViewModels;
using S3BucketClient.Modules.Browser;
using S3BucketClient.Modules.Connections;
using S3BucketClient.Modules.FileSystem;
using S3BucketClient.Modules.Licensing;
using S3BucketClient.Modules.Mounting;
using S3BucketClient.Modules.Settings;
using S3BucketClient.Modules.Sync;
using S3BucketClient.Shared.Modularity;
using S3BucketClient.Shared.Persistence;
using S3BucketClient.Shared.Security;
using S3BucketClient.Shared.System.Autostart;
using S3BucketClient.Shared.System.Updates;
using S3BucketClient.Shared.UI;
using S3BucketClient.Shared.UI.Dialogs;

namespace S3BucketClient.Host;

public static class Program
{
    private const string EnvironmentVariablePrefix = "S3BC_";
    private const string LicensingSection = "Licensing";

    /// <remarks>
    /// <c>UseReactiveUIWithMicrosoftDependencyResolver</c> wires ReactiveUI to the application's services
    /// and routes errors from ReactiveUI pipelines to an <see cref="UnhandledErrorObserver"/>.
    /// </remarks>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .UseReactiveUIWithMicrosoftDependencyResolver(ConfigureServices, serviceProvider => App.Services = serviceProvider,
                builder => builder.WithExceptionHandler(new UnhandledErrorObserver("ReactiveUI")))
            .WithInterFont()
            .LogToTrace();

    /// <remarks>
    /// Registers a <b>singleton</b> per concern: the shell, the services and handlers, and the module list,
    /// so a feature that ships a view model, a service or a handler is wired up by joining this list, never by
    /// editing <c>Program.cs</c>.
    /// </remarks>
    public static void ConfigureServices(IServiceCollection services)
    {
        var configuration = BuildConfiguration();
        services.AddSingleton<IConfiguration>(configuration);
        services.AddLogging(logging => logging
            .AddConfiguration(configuration.GetSection("Logging"))
            .AddSimpleConsole(options => { options.SingleLine = true; options.TimestampFormat = "HH:mm:ss "; }));

        services.AddSingleton<MainWindowAccessor>();
        services.AddSingleton<DialogService>();
        services.AddSingleton<INotificationService, WindowNotificationService>();
        services.AddSingleton<ErrorPresenter>();
        services.AddHttpClient();
        // The factory runs on first resolve, not at registration.
        services.AddSingleton<ISecretStore>(_ => SecretStoreFactory.Create());
        services.AddSingleton<UpdateCheckService>();
        services.AddSingleton<IAutostartService>(_ => AutostartServiceFactory.Create());

        services.AddSingleton<ShellViewModel>();
        // Resolves to the same ShellViewModel singleton rather than creating a second one.
        services.AddSingleton<IScreen>(serviceProvider => serviceProvider.GetRequiredService<ShellViewModel>());

        foreach (var module in Modules)
        {
            // Registered as IModule, so all modules can be resolved together as a collection.
            services.AddSingleton(module);
            module.RegisterServices(services);
            module.RegisterViews(services);
        }
    }

    /// <summary>
    /// The modules the application runs: the features (browser, mounting, sync, connections, settings,
    /// licensing), the file system and the platform adapters.
    /// Adding a feature means adding its module here, with no edits to anyone else's module.
    /// </summary>
    private static readonly IModule[] Modules =
    [
        new BrowserModule(),
        new MountingModule(),
        new SyncModule(),
        new ConnectionsModule(),
        new SettingsModule(),
        new LicensingModule(),
        new FileSystemModule(),
        new WinFspAdapterModule(),
        new FuseAdapterModule(),
        new MacFuseAdapterModule(),
        new WebDavAdapterModule(),
    ];

    /// <summary>
    /// Loads the bundled <c>appsettings.json</c> (the defaults for every option) and, on top of it,
    /// <c>appsettings.Development.json</c>, which is meant for use in development. Environment variables
    /// prefixed with <c>S3BC_</c> override both (but the <c>Licensing</c> section is not customizable by environment variables).
    /// </summary>
    private static IConfiguration BuildConfiguration()
    {
        var assembly = typeof(Program).Assembly;
        var builder = new ConfigurationBuilder();
        // Order matters: the development file is added second, so its values win over the
        // defaults.
        foreach (var resourceName in new[] { "appsettings.json", "appsettings.Development.json" })
        {
            var stream = assembly.GetManifestResourceStream(resourceName);
            // A resource not embedded in this build is skipped, so a missing development file is
            // not an error.
            if (stream is not null)
            {
                builder.AddJsonStream(stream);
            }
        }

        // Added after the JSON streams, so environment values override both files. Licensing keys
        // were already dropped from this collection, so the bundled Licensing section always
        // stands.
        return builder.AddInMemoryCollection(ReadEnvironmentOverrides()).Build();
    }

    /// <summary>
    /// The <c>S3BC_</c> variables that carry a value, except for those
    /// which point under <c>Licensing</c>, which are ignored by design.
    /// </summary>
    private static IEnumerable<KeyValuePair<string, string?>> ReadEnvironmentOverrides() =>
        new ConfigurationBuilder()
            .AddEnvironmentVariables(prefix: EnvironmentVariablePrefix)
            .Build()
            .AsEnumerable()
            .Where(setting => setting.Value is not null && !IsLicensingKey(setting.Key));

    /// <summary>
    /// Configuration keys compare case-insensitively, so both checks ignore case.
    /// S3BC_Licensing__Key arrives as "Licensing:Key" with the prefix stripped, and the second
    /// check matches it.
    /// </summary>
    private static bool IsLicensingKey(string key) =>
        key.Equals(LicensingSection, StringComparison.OrdinalIgnoreCase)
        || key.StartsWith(LicensingSection + ConfigurationPath.KeyDelimiter, StringComparison.OrdinalIgnoreCase);

    [STAThread]
    public static void Main(string[] args)
    {
        // Runs before the UI is built, so the app directories exist before anything touches them
        // and the first window already uses the saved language.
        AppPaths.EnsureDirectoriesExist();
        SettingsModule.ApplySavedLanguage();
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }
}
