using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Media;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ReactiveUI.Avalonia;
using S3BucketClient.Adapters.Fuse;
using S3BucketClient.Adapters.MacFuse;
using S3BucketClient.Adapters.WebDav;
using S3BucketClient.Adapters.WinFsp;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.FileSystem;
using S3BucketClient.Modules.Licensing;
using S3BucketClient.Tests.Shared;

[assembly: AvaloniaTestApplication(typeof(S3BucketClient.Modules.Mounting.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]
// ReactiveUI's main-thread scheduler is process-wide, so every test shares one dispatcher.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace S3BucketClient.Modules.Mounting.Tests;

public sealed class TestApp : Avalonia.Application
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions())
            .UseReactiveUI(_ => { });

    public override void Initialize()
    {
        // The icons MountsView takes from the host's theme.
        Resources["Icon.LockLine"] = StreamGeometry.Parse("M0,0");
        Resources["Icon.HardDriveLine"] = StreamGeometry.Parse("M0,0");
    }
}

internal static class TestSetup
{
    /// <summary>Points the app's data folder at a temporary folder before anything reads it.</summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        var data = Path.Combine(Path.GetTempPath(), "s3bc-mount-tests", "data-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(data);
        Environment.SetEnvironmentVariable("S3BC_DATA_DIR", data);
    }

    public static string NewDirectory()
    {
        var path = Path.Combine(Path.GetTempPath(), "s3bc-mount-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}

/// <summary>Keeps every log entry, so a test can count what a service reported.</summary>
internal sealed class CapturingLoggerProvider : ILoggerProvider
{
    public ConcurrentQueue<(string Category, LogLevel Level, string Message)> Entries { get; } = new();

    public ILogger CreateLogger(string categoryName) => new Logger(this, categoryName);

    public void Dispose()
    {
    }

    private sealed class Logger(CapturingLoggerProvider owner, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
            owner.Entries.Enqueue((category, logLevel, formatter(state, exception)));
    }
}

internal static class Harness
{
    /// <summary>The program's wiring of the modules this area needs, with the host's appsettings.json.</summary>
    public static ServiceProvider Build(TestCatalog catalog, CapturingLoggerProvider? logs = null)
    {
        var services = TestProgram.Services();
        services.AddLogging(logging =>
        {
            if (logs is not null)
                logging.AddProvider(logs);
        });
        services.AddSingleton<IBucketConnectionCatalog>(catalog);
        services.AddSingleton(new FileSystem.Application.FileSystemOptions { CacheDirectory = TestSetup.NewDirectory() });
        return services.AddModules(
            new MountingModule(), new LicensingModule(), new FileSystemModule(),
            new WinFspAdapterModule(), new FuseAdapterModule(), new MacFuseAdapterModule(), new WebDavAdapterModule())
            .BuildServiceProvider();
    }
}
