/*
 * Keeps the latest parsed mt status of each drive, fed by the after-unload checks and mapping
 * validation. It exposes a snapshot sorted by drive id for status reporting.
 */
using System.Collections.Concurrent;

namespace ZalreLor.Library;

public partial class MediaChangerTool
{
    /// <summary>
    /// Last known per-drive <c>mt status</c> reports.
    /// </summary>
    private readonly ConcurrentDictionary<int, DriveStatusReport> _lastDriveStatus = new();

    /// <returns>
    /// Last known <c>mt status</c> per drive (snapshot, ordered by drive id);
    /// empty until the first drive status was read after start.
    /// </returns>
    public IReadOnlyCollection<DriveStatusReport> GetLastDriveStatuses() =>
        _lastDriveStatus.Values.OrderBy(s => s.DriveId).ToList();

    /// <summary>
    /// Each new report replaces the drive's previous one. If parsing throws, the error is logged at
    /// debug level and the older report stays in place.
    /// </summary>
    private void recordDriveStatus(int driveId, string device, string context, CommandOutput output)
    {
        try
        {
            _lastDriveStatus[driveId] = DriveStatusParser.Parse(driveId, device, context, DateTime.UtcNow,
                output.ExitCode, output.Output, output.Error);
        }
        catch (Exception ex)
        {
            // Status bookkeeping must never fail an unload or mapping validation.
            Log.Debug(ex, "recordDriveStatus: could not parse mt status of drive {DriveId} ({Device})", driveId, device);
        }
    }

    /// <summary>Feeds every drive mapped to <paramref name="device"/> with the shared mt output.</summary>
    private void recordDeviceStatus(string device, string context, CommandOutput output)
    {
        // Several drive ids can share one device. Each gets its own report built from the same
        // output, under its own drive id.
        foreach (var (driveId, mappedDevice) in _changerMapping)
            if (string.Equals(mappedDevice, device, StringComparison.Ordinal))
                recordDriveStatus(driveId, device, context, output);
    }
}
