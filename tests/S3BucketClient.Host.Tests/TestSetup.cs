using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI.Avalonia.Splat;
using S3BucketClient.Shared.UI.Dialogs;

[assembly: AvaloniaTestApplication(typeof(S3BucketClient.Host.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]
// ReactiveUI's main-thread scheduler is process-wide, so every test shares one dispatcher.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace S3BucketClient.Host.Tests;

/// <summary>
/// The host's own App and services (Program.ConfigureServices), on the headless platform with a desktop
/// lifetime, so App's start builds the shell window as it does for the user (the window is shown by the tests).
/// Confirmations are answered "no" and collected in <see cref="TestEnvironment.Questions"/>.
/// </summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<DesktopApp>()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions())
            .UseReactiveUIWithMicrosoftDependencyResolver(Program.ConfigureServices, serviceProvider =>
            {
                App.Services = serviceProvider!;
                TestEnvironment.Questions.Clear();
                serviceProvider!.GetRequiredService<DialogService>().Confirm.RegisterHandler(context =>
                {
                    TestEnvironment.Questions.Add(context.Input);
                    context.SetOutput(false);
                });
            });
}

/// <summary>The host's App under a desktop lifetime, which the headless session does not give.</summary>
public sealed class DesktopApp : App
{
    public override void RegisterServices()
    {
        // The last moment the lifetime may still be set: the session has set its own (none) just before.
        ApplicationLifetime = new ClassicDesktopStyleApplicationLifetime { Args = [], ShutdownMode = ShutdownMode.OnExplicitShutdown };
        base.RegisterServices();
    }
}

/// <summary>Temporary data and config folders, and a loopback update feed offering a newer version.</summary>
internal static class TestEnvironment
{
    public static string Root { get; } = Directory.CreateTempSubdirectory("s3bc-host-tests-").FullName;

    private static HttpListener? _feed;

    public static List<ConfirmationRequest> Questions { get; } = [];

    /// <summary>AppPaths and the configuration read these once, so they are set before anything runs.</summary>
    [ModuleInitializer]
    internal static void SetUp()
    {
        Environment.SetEnvironmentVariable("S3BC_DATA_DIR", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("S3BC_Updates__FeedUrl", StartFeed() + "latest.json");
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            _feed?.Close();
            try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
        };
    }

    private static string StartFeed()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        var prefix = $"http://127.0.0.1:{port}/";
        _feed = new HttpListener { Prefixes = { prefix } };
        _feed.Start();
        _ = Task.Run(async () =>
        {
            var body = Encoding.UTF8.GetBytes($$"""{"version":"99.0.0","downloadUrl":"{{prefix}}download"}""");
            while (_feed.IsListening)
            {
                var context = await _feed.GetContextAsync();
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
        return prefix;
    }
}
