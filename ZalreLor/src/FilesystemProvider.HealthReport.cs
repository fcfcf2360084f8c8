/*
 * Builds a point-in-time health report for the filesystem's tapes and drives by snapshotting
 * shared tape and drive state under their locks and then combining it with the LTFS media health
 * read after each load, drive statuses from the controller and the task queue's scheduler
 * snapshot. The overall status is derived from the tape entries' severities and, when no tape is
 * warning or critical, from the health errors of the recent window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Tmds.Fuse;
using ZalreLor.Diagnostics;
using ZalreLor.Library;
using ZalreLor.Scheduling;

namespace ZalreLor
{
    public partial class FilesystemProvider : IFilesystemProvider, IFuseFileSystem, IDisposable
    {
        /// <summary>
        /// Folyamatosan aggregalt egeszsegjelentes a fuzioba paknalt tape-ekrol es a meghajtokrol
        /// </summary>
        public HealthReport GetHealthReport()
        {
            var now = DateTime.UtcNow;

            var readings = _health.Snapshot();
            // Only errors of the recent window count towards the status and the report.
            var errors = _health.RecentErrors().Where(e => now - e.TimeUtc <= RecentErrorWindow).ToList();

            TapeInventoryInfo[] tapes;
            lock (_tapes)
            {
                // Copying under the lock lets the rest of the method run without holding it;
                // ordinal label order keeps entries in a fixed order.
                tapes = _tapes.Values
                    .Where(t => t.Slot?.IsSpecialTape != true)
                    .OrderBy(t => t.Slot?.Label ?? "", StringComparer.Ordinal)
                    .ToArray();
            }

            var tapeEntries = tapes.Select(t =>
            {
                var label = t.Slot?.Label ?? "";
                var health = readings.GetValueOrDefault(label);
                var lastError = errors.LastOrDefault(e => e.Tape == label);
                // An offline tape is a warning; otherwise the media health decides, and a tape not
                // yet checked since the start is Unknown.
                var severity = t.IsOffline ? EHealthSeverity.Warning : health?.Severity ?? EHealthSeverity.Unknown;
                var problems = new List<string>(health?.Problems ?? []);
                if (t.IsOffline) problems.Add("offline — not in the library");
                return new TapeHealthEntry(
                    Label: label,
                    TapeId: t.Id,
                    Loaded: t.IsLoaded,
                    ReadOnly: t.IsReadOnly,
                    Draining: t.IsDraining,
                    Severity: severity.ToString(),
                    CheckedUtc: health?.CheckedUtc,
                    AttributesAvailable: health?.AttributesAvailable ?? false,
                    StorageAlert: health?.StorageAlertRaw,
                    StorageAlertFlags: health?.StorageAlertFlags.Select(f => f.ToString()).ToList() ?? [],
                    PermanentReadErrors: health?.PermanentReadErrors,
                    PermanentWriteErrors: health?.PermanentWriteErrors,
                    PreviousPermanentReadErrors: health?.PreviousPermanentReadErrors,
                    PreviousPermanentWriteErrors: health?.PreviousPermanentWriteErrors,
                    Problems: problems,
                    LastError: lastError);
            }).ToList();

            var labels = GetTapeLabels();

            var monitor = _controller as VolumeIdentityMonitor;
            // When the controller is wrapped in a VolumeIdentityMonitor, drive statuses are read
            // from the wrapped controller; if no IDriveStatusSource is found, every drive gets a
            // null status.
            var source = (monitor != null ? (object)monitor.Inner : _controller) as IDriveStatusSource;
            IReadOnlyDictionary<int, DriveStatusReport> statuses =
                source?.GetLastDriveStatuses().GroupBy(s => s.DriveId).ToDictionary(g => g.Key, g => g.Last())
                    ?? new Dictionary<int, DriveStatusReport>();

            var scheduler = _taskQueue.GetSnapshot().Drives.ToDictionary(d => d.DriveId);

            DriveSlot[] drivesSnap;
            lock (_drives) drivesSnap = _drives.ToArray();
            var driveEntries = drivesSnap.OrderBy(d => d.Id).Select(d =>
            {
                var sched = scheduler.GetValueOrDefault(d.Id);
                var loaded = sched?.LoadedTapeId is { } id ? labels.GetValueOrDefault(id, id.ToString()) : null;
                return new DriveHealthEntry(
                    DriveId: d.Id,
                    LoadedTape: loaded ?? (d.IsEmpty ? "" : d.Label),
                    CurrentAction: sched?.CurrentAction ?? "",
                    CurrentRunningSeconds: sched?.CurrentRunningSeconds,
                    LastMtStatus: statuses.GetValueOrDefault(d.Id)!);
            }).ToList();

            // The minimum severity value across all tapes is taken, and an empty tape list counts
            // as Ok.
            var severity = tapeEntries.Count == 0 ? EHealthSeverity.Ok
                : tapeEntries.Min(e => Enum.Parse<EHealthSeverity>(e.Severity));
            var status = severity switch
            {
                EHealthSeverity.Critical => "critical",
                EHealthSeverity.Warning  => "warning",
                _ => errors.Count > 0 ? "warning" : "ok"
            };

            return new HealthReport(now, status, tapeEntries, driveEntries, errors);
        }
    }
}
