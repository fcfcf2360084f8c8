using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace S3BucketClient.Tests.Shared;

/// <summary>Starting, waiting for and stopping a local server process on a free loopback port.</summary>
internal static class LocalServers
{
    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>Starts the server with its output read and dropped, so a full pipe never blocks it.</summary>
    public static Process Start(ProcessStartInfo start)
    {
        start.RedirectStandardOutput = true;
        start.RedirectStandardError = true;
        start.UseShellExecute = false;
        var process = Process.Start(start)!;
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    /// <summary>Waits until the port takes connections; after <paramref name="seconds"/>, or once the process has exited, the connection error is thrown.</summary>
    public static async Task WaitForPortAsync(Process process, int port, int seconds, int delayMilliseconds = 100)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync(IPAddress.Loopback, port).ConfigureAwait(false);
                return;
            }
            catch (SocketException) when (DateTime.UtcNow < deadline && !process.HasExited)
            {
                await Task.Delay(delayMilliseconds).ConfigureAwait(false);
            }
        }
    }

    public static void WaitForPort(Process process, int port, int seconds) =>
        WaitForPortAsync(process, port, seconds).GetAwaiter().GetResult();

    /// <summary>Stops the server with its children and waits for it (at most <paramref name="wait"/> where given).</summary>
    public static void Stop(Process process, TimeSpan? wait = null)
    {
        if (!process.HasExited)
        {
            process.Kill(entireProcessTree: true);
            if (wait is { } limit)
                process.WaitForExit(limit);
            else
                process.WaitForExit();
        }

        process.Dispose();
    }
}
