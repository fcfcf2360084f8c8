using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.DependencyInjection;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Tests.Shared;

namespace S3BucketClient.Modules.FileSystem.Tests;

/// <summary>The "Test connection" button: a working connection passes every stage; a wrong secret and an unreachable port fail at their own stage.</summary>
public sealed class ConnectionTestJobTests
{
    [Fact]
    public async Task ConnectionTestReportsStages()
    {
        await using var server = await LocalServer.RcloneAsync("sftp", "user", "secret");
        await using var services = Harness.Build(new TestCatalog());
        var tester = services.GetRequiredService<IConnectionTester>();
        var trust = new AnsweringTrustPrompt(true);
        var good = ConnectionJobTests.SftpEndpoint(server);

        var passed = await tester.TestAsync(new ConnectionTestRequest(good, url => url) { TrustPrompt = trust }, CancellationToken.None);
        Assert.True(passed.Succeeded, passed.Headline + " " + passed.Detail);
        Assert.DoesNotContain(passed.Steps, step => step.Status == ConnectionTestStatus.Failed);

        var wrongSecret = good with { Sftp = good.Sftp! with { Password = "not the secret" } };
        var refused = await tester.TestAsync(new ConnectionTestRequest(wrongSecret, url => url) { TrustPrompt = trust }, CancellationToken.None);
        Assert.False(refused.Succeeded);
        Assert.Equal(2, refused.Steps.ToList().FindIndex(step => step.Status == ConnectionTestStatus.Failed));

        var unreachable = good with { Sftp = good.Sftp! with { Port = LocalServers.FreePort() } };
        var unanswered = await tester.TestAsync(new ConnectionTestRequest(unreachable, url => url) { TrustPrompt = trust }, CancellationToken.None);
        Assert.False(unanswered.Succeeded);
        Assert.Equal(0, unanswered.Steps.ToList().FindIndex(step => step.Status == ConnectionTestStatus.Failed));
        Assert.NotEqual(refused.Headline, unanswered.Headline);

        // A server that takes the connection but never answers is reported as not answering once the probe time is up.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        var mute = new BucketEndpoint("silent webdav", StorageProvider.WebDav, null, "", "", "")
        {
            WebDav = new WebDavOptions(new Uri($"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/"), "user", "secret"),
        };
        var silence = await tester.TestAsync(new ConnectionTestRequest(mute, url => url), CancellationToken.None).WaitAsync(TimeSpan.FromMinutes(1));
        silent.Stop();
        Assert.Equal(0, silence.Steps.ToList().FindIndex(step => step.Status == ConnectionTestStatus.Failed));
    }
}
