using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;
using NLog;
using NLog.Config;
using ZalreLor.Library;
using ZalreLor.Logging;
using ZalreLor.Setup;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalreLor.Tests;

/// <summary>
/// A fake tape library of three cartridges (stubs/tape-library, one folder per tape) driven by the
/// real MediaChangerTool, with a RemoteControl serving its routes on the loopback address. Disposing
/// stops the service and always unmounts the FUSE mount and every LTFS (overlay) mount it made.
/// </summary>
public sealed class FakeLibrary : IAsyncDisposable
{
    static readonly string Tools = findTools();
    readonly CancellationTokenSource _stop = new();
    readonly Task _listening;
    readonly string _prefix;
    readonly FileStream _portLock;
    bool _stopped;

    static FakeLibrary()
    {
        Environment.SetEnvironmentVariable("PATH", Tools + ":" + Environment.GetEnvironmentVariable("PATH"));
        var config = new LoggingConfiguration();
        config.AddRule(NLog.LogLevel.Info, NLog.LogLevel.Fatal, new RingBufferTarget { Layout = "${level} ${logger:shortName=true}: ${message}" });
        LogManager.Configuration = config;
    }

    public string Root { get; }
    public ConfigurationFile Configuration { get; }
    public RemoteControl Remote { get; }
    public HttpClient Http { get; } = new() { BaseAddress = new Uri("http://127.0.0.1:8080/"), Timeout = TimeSpan.FromMinutes(2) };
    public string Mount => Configuration.MountPath;

    FakeLibrary(string root, string prefix, ConfigurationFile configuration, PerformanceSettings performance, FileStream portLock)
    {
        _portLock = portLock;
        Root = root;
        _prefix = prefix;
        Configuration = configuration;
        var changer = new MediaChangerTool(configuration.DevicePath,
            configuration.Changers.ToDictionary(c => c.Position, c => c.DevicePath),
            configuration.BlockSize, configuration.AutoFormat, performance.LtfsSyncType, ejectBeforeUnload: true);
        Directory.CreateDirectory(configuration.MountPath);
        Directory.CreateDirectory(configuration.DatabasePath);
        Remote = new RemoteControl(changer, new DirectoryInfo(configuration.MountPath),
            new DirectoryInfo(configuration.DatabasePath), new DirectoryInfo(configuration.CachePath), performance);
        _listening = Remote.ListenAsync(_stop.Token);
    }

    /// <summary>Makes the library (barcodes start with <paramref name="prefix"/>) and starts the service on it.</summary>
    public static async Task<FakeLibrary> StartAsync(string prefix, int partSizeMB = 256, Action<ConfigurationFile>? edit = null, string startStatus = "Unloaded")
    {
        if (Environment.UserName != "root" || !File.Exists("/dev/fuse"))
            Assert.Skip("needs root and /dev/fuse (mounts FUSE and overlayfs)");
        // The service's port is fixed, so test runs of other processes on this machine wait their turn.
        var portLock = await lockPortAsync();
        FakeLibrary? library = null;
        try
        {
            var root = Path.Combine(Path.GetTempPath(), "zalrelor-tests", prefix + "-" + Guid.NewGuid().ToString("N")[..8]);
            run(Path.Combine(Tools, "make-fake-library"), $"{root} --tapes 3 --prefix {prefix}");
            var configuration = (await ConfigurationFile.LoadAsync(Path.Combine(root, "zalrelor.json")))!;
            configuration.PartSizeMB = partSizeMB;
            edit?.Invoke(configuration);
            library = new FakeLibrary(root, prefix, configuration, PerformanceSettings.FromConfiguration(configuration), portLock);
            await library.WaitForStatusAsync(startStatus);
            return library;
        }
        catch
        {
            if (library is not null)
                await library.DisposeAsync();
            else
                portLock.Dispose();
            throw;
        }
    }

    public async Task<string> GetAsync(string route) => await Http.GetStringAsync(route);

    public async Task<(HttpStatusCode Status, string Body)> SendAsync(string route, bool post = false)
    {
        using var response = post
            ? await Http.PostAsync(route, new ByteArrayContent([]))
            : await Http.GetAsync(route);
        return (response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    public async Task<JsonElement> JsonAsync(string route, bool post = false)
    {
        var (_, body) = await SendAsync(route, post);
        return JsonDocument.Parse(body).RootElement;
    }

    /// <summary>Waits until /status answers <paramref name="expected"/>.</summary>
    public async Task WaitForStatusAsync(string expected, int seconds = 90)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        string? last = null;
        while (DateTime.UtcNow < until)
        {
            try
            {
                last = await GetAsync("status");
                if (last == expected)
                    return;
            }
            catch (HttpRequestException) { }
            await Task.Delay(200);
        }
        var seen = last ?? "unreachable";
        Assert.Fail($"status stayed {seen}, expected {expected}");
    }

    public async Task LoadAsync()
    {
        Assert.Equal("Loading", await GetAsync("load"));
        await WaitForStatusAsync("Loaded");
    }

    public async Task UnloadAsync()
    {
        Assert.Equal("Unloading", await GetAsync("unload"));
        await WaitForStatusAsync("Unloaded");
    }

    /// <summary>Waits until <paramref name="done"/> holds for the JSON of <paramref name="route"/>.</summary>
    public async Task<JsonElement> PollAsync(string route, Func<JsonElement, bool> done, int seconds = 120)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        JsonElement last;
        do
        {
            last = await JsonAsync(route);
            if (done(last))
                return last;
            await Task.Delay(500);
        } while (DateTime.UtcNow < until);
        Assert.Fail($"{route} did not finish: {last}");
        return last;
    }

    /// <summary>
    /// Waits until the tapes hold <paramref name="count"/> data files in all and the filesystem
    /// lists them on their tapes. Closing a file on the mount returns before FUSE's release has
    /// written it to tape.
    /// </summary>
    public async Task<string[]> WaitForDataFilesAsync(int count, int seconds = 60)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        string[] files;
        do
        {
            files = Enumerable.Range(1, 3).SelectMany(n => DataFiles(Label(n))).ToArray();
            if (files.Length >= count)
            {
                var listed = (await JsonAsync("tapes")).GetProperty("tapes").EnumerateArray()
                    .Sum(t => t.GetProperty("files").GetInt64() + t.GetProperty("parts").GetInt64());
                if (listed >= count)
                    return files;
            }
            await Task.Delay(200);
        } while (DateTime.UtcNow < until);
        Assert.Fail($"{files.Length} data files on tape, expected {count}");
        return files;
    }

    /// <summary>Data files (not descriptors) on the tape folder of <paramref name="label"/>.</summary>
    public string[] DataFiles(string label) =>
        Directory.GetFiles(TapeData(label)).Where(f => !f.EndsWith(".idx", StringComparison.Ordinal)).ToArray();

    public string TapeData(string label) => Path.Combine(Root, "tapes", label, "data");

    public string Label(int n) => $"{_prefix}{n:0000}L8";

    // The mount is used from other processes only, as its clients do: a process serving FUSE whose
    // own thread waits on its mount while it starts the tape tools can block itself.

    /// <summary>Writes <paramref name="content"/> to a file on the mount (creating its folder) through a child process.</summary>
    public async Task WriteAsync(string relativePath, byte[] content)
    {
        var source = Path.Combine(Root, "source-" + Guid.NewGuid().ToString("N"));
        await File.WriteAllBytesAsync(source, content);
        var target = Path.Combine(Mount, relativePath);
        run("sh", $"-c \"mkdir -p '{Path.GetDirectoryName(target)}' && cp '{source}' '{target}'\"");
        File.Delete(source);
    }

    public Task WriteAsync(string relativePath, string content) => WriteAsync(relativePath, Encoding.UTF8.GetBytes(content));

    /// <summary>Reads a file of the mount through a child process.</summary>
    public byte[] Read(string relativePath)
    {
        var copy = Path.Combine(Root, "copy-" + Guid.NewGuid().ToString("N"));
        run("cp", $"\"{Path.Combine(Mount, relativePath)}\" \"{copy}\"");
        var bytes = File.ReadAllBytes(copy);
        File.Delete(copy);
        return bytes;
    }

    public string ReadText(string relativePath) => Encoding.UTF8.GetString(Read(relativePath));

    /// <summary>Runs a shell command line (on the mount) in a child process.</summary>
    public static string Shell(string commandLine) => run("sh", $"-c \"{commandLine}\"");

    public static bool IsMounted(string path) =>
        File.ReadAllLines("/proc/mounts").Any(l => l.Split(' ')[1] == path);

    /// <summary>Stops the listener and disposes the service (once).</summary>
    public async Task StopServiceAsync()
    {
        if (_stopped)
            return;
        _stopped = true;
        _stop.Cancel();
        await _listening.WaitAsync(TimeSpan.FromSeconds(30));
        await Remote.DisposeAsync();
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            await StopServiceAsync();
        }
        finally
        {
            Http.Dispose();
            // Whatever the service left behind is unmounted: the FUSE mount and the tape mounts.
            foreach (var line in File.ReadAllLines("/proc/mounts").Reverse())
            {
                var target = line.Split(' ')[1];
                if (target.StartsWith(Root, StringComparison.Ordinal) || target.StartsWith(Path.Combine(Path.GetTempPath(), "ltfs", _prefix), StringComparison.Ordinal))
                    run("umount", $"-l {target}", check: false);
            }
            try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
            // MediaChangerTool's mount points of this library's cartridges.
            var mountRoot = Path.Combine(Path.GetTempPath(), "ltfs");
            foreach (var dir in Directory.Exists(mountRoot) ? Directory.GetDirectories(mountRoot, _prefix + "*") : [])
                try { Directory.Delete(dir); } catch (IOException) { }
            _portLock.Dispose();
        }
    }

    static async Task<FileStream> lockPortAsync()
    {
        var path = Path.Combine(Path.GetTempPath(), "zalrelor-tests-8080.lock");
        for (var until = DateTime.UtcNow.AddMinutes(15); ; await Task.Delay(500))
        {
            try
            {
                return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (DateTime.UtcNow < until)
            {
            }
        }
    }

    static string run(string command, string arguments, bool check = true)
    {
        using var process = Process.Start(new ProcessStartInfo(command, arguments)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        })!;
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(TimeSpan.FromMinutes(2)))
        {
            process.Kill(entireProcessTree: true);
            throw new TimeoutException($"{command} {arguments} did not finish");
        }
        var output = stdout.Result + stderr.Result;
        if (check && process.ExitCode != 0)
            throw new InvalidOperationException($"{command} {arguments}: {output}");
        return output;
    }

    static string findTools()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            var tools = Path.Combine(dir.FullName, "stubs", "tape-library");
            if (File.Exists(Path.Combine(tools, "make-fake-library")))
                return tools;
        }
        throw new InvalidOperationException("stubs/tape-library not found above the test folder");
    }
}
