using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI.Avalonia;
using S3BucketClient.Modules.Licensing;
using S3BucketClient.Shared.Persistence;
using S3BucketClient.Tests.Shared;

[assembly: AvaloniaTestApplication(typeof(S3BucketClient.Licensing.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]
// ReactiveUI's main-thread scheduler is process-wide, so every test shares one dispatcher.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace S3BucketClient.Licensing.Tests;

public sealed class TestApp : Application
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions())
            .UseReactiveUI(_ => { });

    public override void Initialize()
    {
        // The icons LicenseView takes from the host's theme.
        Resources["Icon.RefreshLine"] = StreamGeometry.Parse("M0,0");
        Resources["Icon.ExternalLinkLine"] = StreamGeometry.Parse("M0,0");
    }
}

internal static class Licensing
{
    /// <summary>AppPaths caches the data folder on first use, so it is pointed at a temporary folder first.</summary>
    [ModuleInitializer]
    internal static void UseTemporaryDataFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "s3bc-licensing-tests-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("S3BC_DATA_DIR", folder);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, recursive: true);
            }
        };
    }

    public static string LicenseFile => AppPaths.LicenseFilePath;

    /// <summary>The program's wiring of the module: the host's appsettings.json and LicensingModule's registrations.</summary>
    public static ServiceProvider Start()
    {
        if (File.Exists(LicenseFile))
        {
            File.Delete(LicenseFile);
        }

        return TestProgram.Services().AddModules(new LicensingModule()).BuildServiceProvider();
    }
}
