/*
 * Console start of the tape library filesystem service, doing the part its host server would do:
 * it logs through NLog to the console and to the in-memory ring buffer behind /logs, reads the
 * configuration file named by the first argument, clears a stale mount, builds the media changer
 * from the configuration and serves the control routes on the loopback address until Ctrl+C,
 * SIGTERM or /stop.
 */
using NLog;
using NLog.Config;
using NLog.Targets;
using ZalreLor;
using ZalreLor.Library;
using ZalreLor.Logging;
using ZalreLor.Setup;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: ZalreLor.Host <configuration.json>");
    return 2;
}

var config = new LoggingConfiguration();
const string layout = "${longdate} ${level:uppercase=true} ${logger:shortName=true}: ${message}${onexception:inner= ${exception:format=tostring}}";
config.AddRule(LogLevel.Info, LogLevel.Fatal, new ConsoleTarget("console") { Layout = layout });
config.AddRule(LogLevel.Debug, LogLevel.Fatal, new RingBufferTarget { Layout = layout });
LogManager.Configuration = config;
var log = LogManager.GetLogger("ZalreLor.Host");

var configuration = await ConfigurationFile.LoadAsync(args[0]);
if (configuration is null)
{
    log.Fatal("Configuration file {Path} is missing or unreadable", args[0]);
    LogManager.Shutdown();
    return 1;
}

StaleMountRecovery.ClearIfStale(configuration.MountPath);
Directory.CreateDirectory(configuration.MountPath);
Directory.CreateDirectory(configuration.DatabasePath);

var performance = PerformanceSettings.FromConfiguration(configuration);
var changer = new MediaChangerTool(
    configuration.DevicePath,
    configuration.Changers.ToDictionary(c => c.Position, c => c.DevicePath),
    configuration.BlockSize,
    configuration.AutoFormat,
    performance.LtfsSyncType,
    configuration.EjectBeforeUnload);

using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.Cancel();
};
using var sigterm = System.Runtime.InteropServices.PosixSignalRegistration.Create(
    System.Runtime.InteropServices.PosixSignal.SIGTERM, context =>
    {
        context.Cancel = true;
        stop.Cancel();
    });

await using (var remote = new RemoteControl(
                 changer,
                 new DirectoryInfo(configuration.MountPath),
                 new DirectoryInfo(configuration.DatabasePath),
                 new DirectoryInfo(configuration.CachePath),
                 performance))
{
    log.Info("Serving the tape library control routes on http://127.0.0.1:8080/ (Ctrl+C to stop)");
    await remote.ListenAsync(stop.Token);
}

log.Info("Stopped");
LogManager.Shutdown();
return 0;
