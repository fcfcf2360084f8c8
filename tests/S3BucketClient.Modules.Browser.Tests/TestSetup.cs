using System.Diagnostics;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Themes.Fluent;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using ReactiveUI.Avalonia;
using ReactiveUI.Primitives;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.FileSystem;
using S3BucketClient.Modules.Licensing;
using S3BucketClient.Shared.UI;
using S3BucketClient.Shared.UI.Dialogs;
using S3BucketClient.Tests.Shared;

[assembly: AvaloniaTestApplication(typeof(S3BucketClient.Modules.Browser.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]
// ReactiveUI's main-thread scheduler is process-wide, so every test shares one dispatcher.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace S3BucketClient.Modules.Browser.Tests;

public sealed class TestApp : Avalonia.Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions())
            .UseReactiveUI(_ => { });
}

/// <summary>The browser wired the way Program.cs wires it, over a temporary data folder.</summary>
internal static class Host
{
    public static string Root { get; } = Directory.CreateTempSubdirectory("s3bc-browser-tests-").FullName;

    /// <summary>AppPaths caches the data folder on first use, so it is set before anything runs.</summary>
    [ModuleInitializer]
    internal static void UseTemporaryFolders()
    {
        Environment.SetEnvironmentVariable("S3BC_DATA_DIR", Path.Combine(Root, "data"));
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
        };
    }

    public static string NewFolder()
    {
        var path = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>The registrations of the program for the modules the browser works with, answering dialogs as told.</summary>
    public static ServiceProvider Start(TestCatalog catalog, Func<string, string?>? prompt = null)
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"))
            .AddInMemoryCollection(new Dictionary<string, string?> { ["FileSystem:CacheDirectory"] = NewFolder() })
            .Build());
        services.AddSingleton<MainWindowAccessor>();
        services.AddSingleton<DialogService>();
        services.AddSingleton<IScreen, Screen>();
        services.AddSingleton<IBucketConnectionCatalog>(catalog);
        // The user trusts a new server's key, as at the Connections module's prompt.
        services.AddSingleton<IServerTrustPrompt, TrustingPrompt>();
        foreach (var module in new Shared.Modularity.IModule[] { new FileSystemModule(), new LicensingModule(), new BrowserModule() })
        {
            module.RegisterServices(services);
            module.RegisterViews(services);
        }

        var provider = services.BuildServiceProvider();
        var dialogs = provider.GetRequiredService<DialogService>();
        // The user at the dialogs: confirms, types the prompted answer, and opens nothing.
        dialogs.Confirm.RegisterHandler(context => context.SetOutput(true));
        dialogs.Prompt.RegisterHandler(context => context.SetOutput(prompt?.Invoke(context.Input.Message)));
        dialogs.OpenUrl.RegisterHandler(context => context.SetOutput(default));
        return provider;
    }

    public static async Task WaitUntil(Func<bool> condition, string what = "condition")
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for " + what);
            // Lets posted UI work run while the test waits.
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }

    public static Task Run<T>(ReactiveCommand<RxVoid, T> command) => command.Execute().ToTask();

    private sealed class TrustingPrompt : IServerTrustPrompt
    {
        public Task<bool> ConfirmAsync(ServerIdentity identity, CancellationToken cancellationToken) => Task.FromResult(true);
    }

    private sealed class Screen : IScreen
    {
        public RoutingState Router { get; } = new();
    }
}

/// <summary>Saved connections: the catalog the Connections module provides in the program.</summary>
internal sealed class TestCatalog : IBucketConnectionCatalog
{
    private readonly List<(BucketConnectionSummary Summary, BucketEndpoint Endpoint)> _connections = [];

    public BucketConnectionSummary Add(BucketEndpoint endpoint)
    {
        var summary = new BucketConnectionSummary(BucketConnectionId.New(), endpoint.ConnectionName, endpoint.Provider,
            endpoint.BucketName, endpoint.RootPrefix, endpoint.ServiceUrl ?? "");
        _connections.Add((summary, endpoint));
        return summary;
    }

    public Task<IReadOnlyList<BucketConnectionSummary>> GetSummariesAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<BucketConnectionSummary>>(_connections.Select(item => item.Summary).ToList());

    public Task<BucketConnectionSummary?> FindAsync(string idOrName, CancellationToken cancellationToken) =>
        Task.FromResult(_connections.Select(item => item.Summary).FirstOrDefault(summary => summary.Name == idOrName));

    public Task<BucketEndpoint> ResolveEndpointAsync(BucketConnectionId id, CancellationToken cancellationToken) =>
        Task.FromResult(_connections.Single(item => item.Summary.Id == id).Endpoint);
}

/// <summary>A local S3 server (moto) on a free loopback port, stopped when disposed.</summary>
internal sealed class MotoServer : IDisposable
{
    private readonly Process _process;
    private readonly HttpClient _http = new();

    public MotoServer()
    {
        Port = LocalServers.FreePort();
        _process = LocalServers.Start(new ProcessStartInfo("moto_server", ["-H", "127.0.0.1", "-p", Port.ToString()]));
        LocalServers.WaitForPort(_process, Port, 60);
    }

    public int Port { get; }

    public string Url => $"http://127.0.0.1:{Port}";

    public BucketEndpoint Endpoint(string bucket) =>
        new("local s3", StorageProvider.S3Compatible, Url, "us-east-1", bucket, "", ForcePathStyle: true,
            AccessKeyId: "test", SecretAccessKey: "test");

    /// <summary>moto takes unsigned requests, so plain HTTP makes the test data.</summary>
    public async Task CreateBucketAsync(string bucket)
    {
        (await _http.PutAsync($"{Url}/{bucket}", null)).EnsureSuccessStatusCode();
    }

    public async Task PutAsync(string bucket, string key, string text)
    {
        (await _http.PutAsync($"{Url}/{bucket}/{key}", new StringContent(text))).EnsureSuccessStatusCode();
    }

    public void Dispose()
    {
        _http.Dispose();
        LocalServers.Stop(_process);
    }
}

/// <summary>rclone serving a folder over SFTP on a free loopback port, stopped when disposed.</summary>
internal sealed class SftpServer : IDisposable
{
    private readonly Process _process;

    public SftpServer(string directory)
    {
        Port = LocalServers.FreePort();
        var start = new ProcessStartInfo("rclone", ["serve", "sftp", directory, "--addr", $"127.0.0.1:{Port}", "--user", "user", "--pass", "secret"]);
        start.Environment["RCLONE_CONFIG"] = directory + ".rclone.conf";
        _process = LocalServers.Start(start);
        LocalServers.WaitForPort(_process, Port, 30);
    }

    public int Port { get; }

    public BucketEndpoint Endpoint() =>
        new("local sftp", StorageProvider.Sftp, null, "", "", "")
        {
            Sftp = new SftpOptions("127.0.0.1", Port, "user", SftpAuthMode.Password, "secret", null, null, ""),
        };

    public void Dispose() => LocalServers.Stop(_process);
}
