using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using S3BucketClient.Shared.Modularity;
using S3BucketClient.Shared.UI;
using S3BucketClient.Shared.UI.Dialogs;

namespace S3BucketClient.Tests.Shared;

/// <summary>The wiring Program.cs does for the modules it starts, for the tests that start only some of them.</summary>
internal static class TestProgram
{
    /// <summary>
    /// What the host registers before the modules: the host's appsettings.json (with <paramref name="settings"/> on top),
    /// the main window's accessor, the dialogs and the shell's screen.
    /// </summary>
    public static ServiceCollection Services(IDictionary<string, string?>? settings = null)
    {
        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"))
            .AddInMemoryCollection(settings ?? new Dictionary<string, string?>())
            .Build());
        services.AddSingleton<MainWindowAccessor>();
        services.AddSingleton<DialogService>();
        services.AddSingleton<IScreen, TestScreen>();
        return services;
    }

    /// <summary>Each module's services and views, in the order given, as Program.cs registers its module list.</summary>
    public static ServiceCollection AddModules(this ServiceCollection services, params IModule[] modules)
    {
        foreach (var module in modules)
        {
            module.RegisterServices(services);
            module.RegisterViews(services);
        }

        return services;
    }
}
