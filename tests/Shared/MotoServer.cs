using System.Diagnostics;
using S3BucketClient.Modules.Connections.Contracts;

namespace S3BucketClient.Tests.Shared;

/// <summary>A local S3 server (moto) on a free loopback port, stopped when disposed.</summary>
public sealed class MotoServer : IDisposable
{
    private readonly Process _process;
    private readonly HttpClient _http = new();

    public MotoServer()
    {
        Port = LocalServers.FreePort();
        _process = LocalServers.Start(new ProcessStartInfo("moto_server", ["-H", "127.0.0.1", "-p", Port.ToString()]));
        LocalServers.WaitForPort(_process, Port, 90);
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

    public async Task EnableVersioningAsync(string bucket)
    {
        var body = new StringContent("<VersioningConfiguration><Status>Enabled</Status></VersioningConfiguration>");
        (await _http.PutAsync($"{Url}/{bucket}?versioning", body)).EnsureSuccessStatusCode();
    }

    public async Task PutAsync(string bucket, string key, string text)
    {
        (await _http.PutAsync($"{Url}/{bucket}/{key}", new StringContent(text))).EnsureSuccessStatusCode();
    }

    public void Dispose()
    {
        _http.Dispose();
        LocalServers.Stop(_process, TimeSpan.FromSeconds(10));
    }
}
