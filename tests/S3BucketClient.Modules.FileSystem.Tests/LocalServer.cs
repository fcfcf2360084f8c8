using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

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

    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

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
        var port = FreePort();
        var directory = NewDirectory();
        var info = new ProcessStartInfo(program)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        foreach (var argument in arguments(port, directory))
            info.ArgumentList.Add(argument);
        info.Environment["RCLONE_CONFIG"] = Path.Combine(directory + ".rclone.conf");
        info.Environment["RCLONE_CACHE_DIR"] = directory + ".rclone-cache";

        var process = Process.Start(info) ?? throw new InvalidOperationException($"{program} did not start.");
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        var server = new LocalServer(process, port, directory);

        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (DateTime.UtcNow < deadline)
        {
            if (process.HasExited)
                throw new InvalidOperationException($"{program} exited with {process.ExitCode}.");
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync(IPAddress.Loopback, port);
                return server;
            }
            catch (SocketException)
            {
                await Task.Delay(200);
            }
        }

        await server.DisposeAsync();
        throw new TimeoutException($"{program} did not listen on {port}.");
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            if (!_process.HasExited)
            {
                _process.Kill();
                await _process.WaitForExitAsync();
            }
        }
        finally
        {
            _process.Dispose();
        }
    }
}
