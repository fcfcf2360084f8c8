using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI.Avalonia;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.FileSystem;
using S3BucketClient.Modules.FileSystem.Application;
using S3BucketClient.Modules.Licensing;
using S3BucketClient.Shared.Persistence;
using S3BucketClient.Shared.UI;
using S3BucketClient.Tests.Shared;

[assembly: AvaloniaTestApplication(typeof(S3BucketClient.Modules.Sync.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]
// ReactiveUI's main-thread scheduler is process-wide, so every test shares one dispatcher.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace S3BucketClient.Modules.Sync.Tests;

public sealed class TestApp : Avalonia.Application
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions())
            .UseReactiveUI(_ => { });
}

/// <summary>The sync module wired the way Program.cs wires it, over a temporary data folder and trash.</summary>
internal static class Host
{
    public static string Root { get; } = Directory.CreateTempSubdirectory("s3bc-sync-tests-").FullName;

    /// <summary>XDG_DATA_HOME for the tests: the desktop trash lives under it.</summary>
    public static string DataHome => Path.Combine(Root, "xdg-data");

    /// <summary>AppPaths caches the data folder on first use, so it is set before anything runs.</summary>
    [ModuleInitializer]
    internal static void UseTemporaryFolders()
    {
        Environment.SetEnvironmentVariable("S3BC_DATA_DIR", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Root, recursive: true);
    }

    /// <summary>A fresh start: no jobs, no sync state, an empty trash.</summary>
    public static ServiceProvider Start(TestCatalog catalog)
    {
        foreach (var folder in new[] { AppPaths.AppDataDirectory, DataHome })
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
        }

        return Reopen(catalog);
    }

    /// <summary>The program started again over the same data folder.</summary>
    public static ServiceProvider Reopen(TestCatalog catalog)
    {
        var services = TestProgram.Services();
        services.AddLogging();
        services.AddSingleton<IBucketConnectionCatalog>(catalog);
        services.AddSingleton(new FileSystemOptions { CacheDirectory = NewFolder("cache") });
        services.AddSingleton<INotificationService, WindowNotificationService>();
        return services.AddModules(new LicensingModule(), new FileSystemModule(), new SyncModule()).BuildServiceProvider();
    }

    public static string NewFolder(string name)
    {
        var path = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(path);
        return path;
    }
}

/// <summary>Connections to new buckets on the local S3 server.</summary>
internal static class MotoConnections
{
    /// <summary>A new bucket and a saved connection to it.</summary>
    public static async Task<BucketConnectionId> NewConnectionAsync(this MotoServer moto, TestCatalog catalog)
    {
        var bucket = "sync-" + Guid.NewGuid().ToString("N")[..12];
        await moto.CreateBucketAsync(bucket);
        return catalog.Add(moto.Endpoint(bucket));
    }
}
