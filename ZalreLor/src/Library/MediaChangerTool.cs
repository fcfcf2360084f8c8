/*
 * Holds the configuration and shared state that every other part of this partial class reads: the
 * changer device, the drive-to-device map, the ltfs mount settings and the timing limits. The
 * constructor rejects a null or empty changer device, a null map and a sync type that
 * LtfsSyncType.TryNormalize refuses. It copies the drive map into its own concurrent dictionary,
 * so later edits to the caller's dictionary do not reach it. _changerLock lets only one mtx
 * command run at a time. _knownLabels is swapped as a whole after each status read, so a reader
 * always sees one complete set of barcodes.
 */
using System.Collections.Concurrent;
using NLog;

namespace ZalreLor.Library;

public partial class MediaChangerTool : ITapeLibraryController, IDriveStatusSource
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Gap between the "still unloading" log lines that ResetAsync writes while one drive's unload
    /// runs.
    /// </summary>
    private static readonly TimeSpan ResetHeartbeatInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Pause between read-write remount tries. With RemountAttempts at 5 there are at most four
    /// pauses, 12 seconds in all.
    /// </summary>
    private static readonly TimeSpan RemountRetryDelay = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Limit on waiting for ltfs to exit before a remount. Unlike the release wait, running past it
    /// only logs a warning and the mount goes ahead.
    /// </summary>
    private static readonly TimeSpan LtfsExitTimeout = TimeSpan.FromSeconds(120);

    /// <summary>
    /// Upper bound on waiting for ltfs to write its final index and exit after an umount.
    /// </summary>
    /// <remarks>Settable only so offline tests can shorten the wait. Never set outside tests.</remarks>
    internal static TimeSpan LtfsReleaseTimeout { get; set; } = TimeSpan.FromMinutes(20);

    /// <summary>Pause between retries while umount is refused because a process still has files open.</summary>
    private static readonly TimeSpan UmountBusyRetryDelay = TimeSpan.FromSeconds(5);

    /// <summary>How often the exit wait reports progress while ltfs is still writing its index.</summary>
    private static readonly TimeSpan ReleaseHeartbeat = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Device of the library's media changer (mtx <c>-f</c> argument).
    /// </summary>
    private readonly string _libraryDevice;

    /// <summary>
    /// Maps tape drive id -> tape device (/dev/nst0 etc.).
    /// </summary>
    private readonly ConcurrentDictionary<int, string> _changerMapping;
    private readonly DirectoryInfo _cacheDirectory;
    private readonly int _blockSize;
    private readonly bool _autoFormat;
    private readonly string? _ltfsSyncType;

    /// <summary>
    /// Whether an unload first rewinds the tape and ejects the cartridge (mt-st offline, best-effort)
    /// before the robot moves it.
    /// </summary>
    private readonly bool _ejectBeforeUnload;

    /// <summary>
    /// Tool used for all direct access to the tape drives.
    /// </summary>
    private const string MtCommand = "mt-st";

    /// <summary>
    /// Counts the first try, so a remount is attempted at most five times.
    /// </summary>
    private const int RemountAttempts = 5;

    /// <summary>Barcodes reported by the last library status.</summary>
    private volatile IReadOnlyCollection<string> _knownLabels = Array.Empty<string>();

    /// <summary>Serializes the commands sent to the media changer.</summary>
    private readonly SemaphoreSlim _changerLock = new(1, 1);

    public MediaChangerTool(string libraryDevice, Dictionary<int, string> changers, int blockSize = 262144, bool autoFormat = false,
        string? ltfsSyncType = null, bool ejectBeforeUnload = true)
    {
        ArgumentException.ThrowIfNullOrEmpty(libraryDevice);
        ArgumentNullException.ThrowIfNull(changers);

        // The warning text from normalization becomes the exception message. The last out value is
        // not used.
        if (!LtfsSyncType.TryNormalize(ltfsSyncType, out var normalizedSyncType, out var warning, out _))
        {
            throw new ArgumentException(warning, nameof(ltfsSyncType));
        }

        _changerMapping = new(changers);
        // Each cartridge gets a subfolder here, named by its barcode, as its mount point.
        // CreateDirectory also succeeds when the folder already exists.
        _cacheDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ltfs"));
        _libraryDevice = libraryDevice;
        _blockSize = blockSize;
        _autoFormat = autoFormat;
        _ltfsSyncType = normalizedSyncType;
        _ejectBeforeUnload = ejectBeforeUnload;
    }
}
