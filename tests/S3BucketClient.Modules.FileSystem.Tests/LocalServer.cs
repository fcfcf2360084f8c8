using System.Diagnostics;
using S3BucketClient.Tests.Shared;

namespace S3BucketClient.Modules.FileSystem.Tests;

/// <summary>A local server process on a free loopback port, stopped (with its children) on dispose.</summary>
public sealed class LocalServer : IAsyncDisposable
{
    private readonly Process _process;

    private LocalServer(Process process, int port, string directory)
    {
        _process = process;
        Port = port;
        Directory = directory;
    }

    public int Port { get; }

    /// <summary>The folder the server serves or stores in.</summary>
    public string Directory { get; }

    public static string NewDirectory()
    {
        var path = Path.Combine(Path.GetTempPath(), "s3bc-fs-tests", Guid.NewGuid().ToString("N"));
        System.IO.Directory.CreateDirectory(path);
        return path;
    }

    public static Task<LocalServer> MotoAsync() =>
        StartAsync("moto_server", port => ["-H", "127.0.0.1", "-p", port.ToString()]);

    public static Task<LocalServer> AzuriteAsync() =>
        StartAsync("azurite-blob", (port, dir) => ["--blobHost", "127.0.0.1", "--blobPort", port.ToString(), "--location", dir, "--skipApiVersionCheck", "--silent"]);

    public static Task<LocalServer> RcloneAsync(string kind, string user, string password) =>
        StartAsync("rclone", (port, dir) => ["serve", kind, dir, "--addr", $"127.0.0.1:{port}", "--user", user, "--pass", password, "--dir-cache-time", "0s"]);

    public static Task<LocalServer> FtpAsync(string user, string password) =>
        StartAsync("/usr/bin/python3", (port, dir) => ["-m", "pyftpdlib", "-i", "127.0.0.1", "-p", port.ToString(), "-u", user, "-P", password, "-d", dir, "-w"]);

    private static Task<LocalServer> StartAsync(string program, Func<int, string[]> arguments) =>
        StartAsync(program, (port, _) => arguments(port));

    private static async Task<LocalServer> StartAsync(string program, Func<int, string, string[]> arguments)
    {
        var port = LocalServers.FreePort();
        var directory = NewDirectory();
        var info = new ProcessStartInfo(program, arguments(port, directory));
        info.Environment["RCLONE_CONFIG"] = directory + ".rclone.conf";
        info.Environment["RCLONE_CACHE_DIR"] = directory + ".rclone-cache";

        var process = LocalServers.Start(info);
        var server = new LocalServer(process, port, directory);
        try
        {
            await LocalServers.WaitForPortAsync(process, port, 60, 200);
            return server;
        }
        catch
        {
            await server.DisposeAsync();
            throw;
        }
    }

    public ValueTask DisposeAsync()
    {
        LocalServers.Stop(_process);
        return ValueTask.CompletedTask;
    }
}
