using System.Diagnostics;
using System.Runtime.CompilerServices;
using Amazon.Runtime;
using Amazon.S3;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using ReactiveUI.Avalonia;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.FileSystem;
using S3BucketClient.Modules.FileSystem.Application;
using S3BucketClient.Modules.Licensing;
using S3BucketClient.Shared.Persistence;
using S3BucketClient.Shared.UI;
using S3BucketClient.Shared.UI.Dialogs;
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
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"))
            .Build());
        services.AddSingleton<IBucketConnectionCatalog>(catalog);
        services.AddSingleton(new FileSystemOptions { CacheDirectory = NewFolder("cache") });
        services.AddSingleton<MainWindowAccessor>();
        services.AddSingleton<DialogService>();
        services.AddSingleton<INotificationService, WindowNotificationService>();
        services.AddSingleton<IScreen, Screen>();
        foreach (var module in new Shared.Modularity.IModule[] { new LicensingModule(), new FileSystemModule(), new SyncModule() })
        {
            module.RegisterServices(services);
            module.RegisterViews(services);
        }

        return services.BuildServiceProvider();
    }

    public static string NewFolder(string name)
    {
        var path = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(path);
        return path;
    }

    private sealed class Screen : IScreen
    {
        public RoutingState Router { get; } = new();
    }
}

/// <summary>Saved connections: the catalog the Connections module would provide.</summary>
public sealed class TestCatalog : IBucketConnectionCatalog
{
    private readonly Dictionary<BucketConnectionId, BucketEndpoint> _endpoints = new();

    public BucketConnectionId Add(BucketEndpoint endpoint)
    {
        var id = BucketConnectionId.New();
        _endpoints[id] = endpoint;
        return id;
    }

    public Task<IReadOnlyList<BucketConnectionSummary>> GetSummariesAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<BucketConnectionSummary>>(_endpoints
            .Select(pair => new BucketConnectionSummary(pair.Key, pair.Value.ConnectionName, pair.Value.Provider, pair.Value.BucketName, pair.Value.RootPrefix, pair.Value.ServiceUrl ?? ""))
            .ToList());

    public async Task<BucketConnectionSummary?> FindAsync(string idOrName, CancellationToken cancellationToken) =>
        (await GetSummariesAsync(cancellationToken)).FirstOrDefault(summary => summary.Id.ToString() == idOrName || summary.Name == idOrName);

    public Task<BucketEndpoint> ResolveEndpointAsync(BucketConnectionId id, CancellationToken cancellationToken) =>
        Task.FromResult(_endpoints[id]);
}

/// <summary>A local S3 server (moto) on a free loopback port for the whole test class, stopped when disposed.</summary>
public sealed class MotoServer : IAsyncLifetime
{
    private Process? _process;

    public int Port { get; private set; }

    public string Url => $"http://127.0.0.1:{Port}";

    public async ValueTask InitializeAsync()
    {
        Port = LocalServers.FreePort();
        _process = LocalServers.Start(new ProcessStartInfo("moto_server", ["-H", "127.0.0.1", "-p", Port.ToString()]));
        await LocalServers.WaitForPortAsync(_process, Port, 90);
    }

    /// <summary>A new bucket and a saved connection to it.</summary>
    public async Task<BucketConnectionId> NewConnectionAsync(TestCatalog catalog)
    {
        var bucket = "sync-" + Guid.NewGuid().ToString("N")[..12];
        using var s3 = new AmazonS3Client(new BasicAWSCredentials("test", "test"),
            new AmazonS3Config { ServiceURL = Url, ForcePathStyle = true, AuthenticationRegion = "us-east-1" });
        await s3.PutBucketAsync(bucket);
        return catalog.Add(new BucketEndpoint(ConnectionName: "local s3", Provider: StorageProvider.S3Compatible, ServiceUrl: Url, Region: "us-east-1", BucketName: bucket, RootPrefix: "",
            ForcePathStyle: true, AccessKeyId: "test", SecretAccessKey: "test"));
    }

    public ValueTask DisposeAsync()
    {
        if (_process is not null)
        {
            LocalServers.Stop(_process);
        }

        return ValueTask.CompletedTask;
    }
}
