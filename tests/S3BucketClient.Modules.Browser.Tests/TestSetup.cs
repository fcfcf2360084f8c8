using System.Diagnostics;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Themes.Fluent;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using ReactiveUI.Avalonia;
using ReactiveUI.Primitives;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.FileSystem;
using S3BucketClient.Modules.Licensing;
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
        var services = TestProgram.Services(new Dictionary<string, string?> { ["FileSystem:CacheDirectory"] = NewFolder() });
        services.AddLogging();
        services.AddSingleton<IBucketConnectionCatalog>(catalog);
        // The user trusts a new server's key, as at the Connections module's prompt.
        services.AddSingleton<IServerTrustPrompt, TrustingPrompt>();
        var provider = services.AddModules(new FileSystemModule(), new LicensingModule(), new BrowserModule()).BuildServiceProvider();
        var dialogs = provider.GetRequiredService<DialogService>();
        // The user at the dialogs: confirms, types the prompted answer, and opens nothing.
        dialogs.Confirm.RegisterHandler(context => context.SetOutput(true));
        dialogs.Prompt.RegisterHandler(context => context.SetOutput(prompt?.Invoke(context.Input.Message)));
        dialogs.OpenUrl.RegisterHandler(context => context.SetOutput(default));
        return provider;
    }

    public static Task Run<T>(ReactiveCommand<RxVoid, T> command) => command.Execute().ToTask();

    private sealed class TrustingPrompt : IServerTrustPrompt
    {
        public Task<bool> ConfirmAsync(ServerIdentity identity, CancellationToken cancellationToken) => Task.FromResult(true);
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
