using System.Diagnostics;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI.Avalonia;
using S3BucketClient.Modules.Connections.Application.Import;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.Licensing;
using S3BucketClient.Shared.Persistence;
using S3BucketClient.Shared.Security;
using S3BucketClient.Tests.Shared;

[assembly: AvaloniaTestApplication(typeof(S3BucketClient.Modules.Connections.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]
// ReactiveUI's main-thread scheduler is process-wide, so every test shares one dispatcher.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace S3BucketClient.Modules.Connections.Tests;

public sealed class TestApp : Avalonia.Application
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions())
            .UseReactiveUI(_ => { });
}

/// <summary>The module wired the way Program.cs wires it, over a temporary data folder and home.</summary>
internal static class Host
{
    public static string Root { get; } = Directory.CreateTempSubdirectory("s3bc-connections-tests-").FullName;

    /// <summary>The home folder the import sources look in.</summary>
    public static string Home => Path.Combine(Root, "home");

    /// <summary>AppPaths caches the data folder on first use, so it is set before anything runs.</summary>
    [ModuleInitializer]
    internal static void UseTemporaryFolders()
    {
        Environment.SetEnvironmentVariable("S3BC_DATA_DIR", Path.Combine(Root, "data"));
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Root, recursive: true);
    }

    /// <summary>A fresh start: no connections, no secrets, an empty home.</summary>
    public static ServiceProvider Start()
    {
        foreach (var folder in new[] { AppPaths.AppDataDirectory, Home })
        {
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, recursive: true);
            }
        }

        Directory.CreateDirectory(Home);
        return Reopen();
    }

    /// <summary>The program started again over the same data folder.</summary>
    public static ServiceProvider Reopen()
    {
        var services = TestProgram.Services();
        services.AddSingleton<ISecretStore>(_ => SecretStoreFactory.Create());
        // Registered by the file-system module in the program; the jobs tested here never call them.
        services.AddSingleton<IConnectionTester, Unused>();
        services.AddSingleton<IBucketLister, Unused>();
        services.AddModules(new ConnectionsModule(), new LicensingModule());

        // The import sources read this home instead of the real one.
        services.AddSingleton(new ImportLocations(
            Home,
            Path.Combine(Home, "AppData", "Roaming"),
            Path.Combine(Home, "AppData", "Local"),
            Path.Combine(Home, ".config"),
            _ => null));
        return services.BuildServiceProvider();
    }

    /// <summary>Runs a tool and returns its standard output; a non-zero exit fails the test.</summary>
    public static string Run(string file, params string[] arguments)
    {
        var start = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        // A CA bundle meant for real AWS makes rclone's S3 client refuse the plain-http local server.
        start.Environment.Remove("AWS_CA_BUNDLE");
        foreach (var argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }

        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, $"{file} failed: {error}");
        return output.Result;
    }

    private sealed class Unused : IConnectionTester, IBucketLister
    {
        public Task<ConnectionTestReport> TestAsync(ConnectionTestRequest request, CancellationToken cancellationToken) =>
            throw new NotSupportedException();

        public Task<IReadOnlyList<string>> ListBucketNamesAsync(BucketEndpoint endpoint, CancellationToken cancellationToken) =>
            throw new NotSupportedException();
    }
}
