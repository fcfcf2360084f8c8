using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using S3BucketClient.Shared.System.Updates;

namespace S3BucketClient.Shared.Tests;

/// <summary>Serves a temporary folder with <c>python3 -m http.server</c> on a free loopback port.</summary>
public sealed class FeedServer : IAsyncLifetime
{
    private Process? _server;

    public string Folder { get; } = Directory.CreateTempSubdirectory("s3bc-feed-").FullName;

    public int Port { get; private set; }

    public async ValueTask InitializeAsync()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        _server = Process.Start(new ProcessStartInfo("python3")
        {
            ArgumentList = { "-m", "http.server", Port.ToString(), "--bind", "127.0.0.1", "--directory", Folder },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        _server.BeginOutputReadLine();
        _server.BeginErrorReadLine();

        for (var attempt = 0; ; attempt++)
        {
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync(IPAddress.Loopback, Port);
                return;
            }
            catch (SocketException) when (attempt < 100)
            {
                await Task.Delay(100);
            }
        }
    }

    public ValueTask DisposeAsync()
    {
        _server?.Kill();
        _server?.WaitForExit();
        _server?.Dispose();
        return ValueTask.CompletedTask;
    }
}

public sealed class UpdateCheckTests(FeedServer server) : IClassFixture<FeedServer>
{
    [Fact]
    public async Task A_higher_feed_version_is_an_update_and_the_same_version_is_not()
    {
        var ct = TestContext.Current.CancellationToken;
        var service = ServiceFor("latest.json");
        await WriteFeedAsync("latest.json", "0.0.1");
        var current = Version.Parse((await service.CheckForUpdatesAsync(ct)).CurrentVersion);

        await WriteFeedAsync("latest.json", current.ToString());
        Assert.False((await service.CheckForUpdatesAsync(ct)).IsUpdateAvailable);

        var newer = new Version(current.Major + 1, 0, 0).ToString();
        await WriteFeedAsync("latest.json", "v" + newer);
        var result = await service.CheckForUpdatesAsync(ct);
        Assert.True(result.IsUpdateAvailable);
        Assert.Equal(newer, result.LatestVersion);
        Assert.Equal("https://example.invalid/download", result.DownloadUrl);
    }

    [Fact]
    public async Task An_unreadable_feed_fails()
    {
        await File.WriteAllTextAsync(Path.Combine(server.Folder, "broken.json"), "<html>not a feed</html>", TestContext.Current.CancellationToken);

        await Assert.ThrowsAsync<InvalidDataException>(() => ServiceFor("broken.json").CheckForUpdatesAsync(TestContext.Current.CancellationToken));
    }

    private Task WriteFeedAsync(string name, string version) =>
        File.WriteAllTextAsync(Path.Combine(server.Folder, name),
            $$"""{"version":"{{version}}","downloadUrl":"https://example.invalid/download"}""", TestContext.Current.CancellationToken);

    private UpdateCheckService ServiceFor(string feedName)
    {
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection([new(UpdateCheckService.FeedUrlKey, $"http://127.0.0.1:{server.Port}/{feedName}")])
            .Build();
        var httpClientFactory = new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
        return new UpdateCheckService(httpClientFactory, configuration, NullLogger<UpdateCheckService>.Instance);
    }
}
