/*
 * Builds a point-in-time health report for the filesystem's tapes and drives by snapshotting
 * shared tape and drive state under their locks and then combining it with health ticks, drive
 * statuses from the controller and the task queue's scheduler snapshot. Tape entries are built
 * first, and drive entries then find their tape's entry by its list-file path. The overall status
 * is derived from the tape entries' severities and, when no tape is warning or critical, from the
 * recent health errors.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Tmds.Fuse;
using Tmds.Linux;
using ZalreLor.Diagnostics;
using ZalreLor.Library;
using ZalreLor.Scheduling;
using static Tmds.Linux.LibC;
using static ZalreLor.NativeMethods;

namespace ZalreLor
{
    public partial class FilesystemProvider : IFilesystemProvider, IFuseFileSystem, IDisposable
    {
        /// <summary>
        /// Folyamatosan aggregalt egeszsegjelentes a fuzioba paknalt tape-ekrol es a meghajtokrol
        /// </summary>
        public HealthReport GetHealthReport()
        {
            // One timestamp is used both to age the remaining-capacity readings and as the
            // report's time.
            var now = DateTime.UtcNow;

            var readings = _health.Snapshot();
            var errors   = _health.RecentErrors();

            TapeInventoryInfo[] tapes;
            lock (_tapes)
            {
                // Copying under the lock lets the rest of the method run without holding it; tapes
                // with no slot or a special slot are dropped, and ordinal label order keeps
                // entries in a fixed order.
                tapes = _tapes.Values
                    .Where(t => t.Slot?.IsSpecialTape == false)
                    .OrderBy(t => t.Slot!.Label, StringComparer.Ordinal)
                    .ToArray();
            }

            var tapeEntries = tapes.Select(t =>
            {
                var tick = _health?.Tape(t.Slot!.Id);
                
                // Tapes with no recorded signals get default values, so their attempt count and
                // repair fields come out empty.
                var sig = _health?.Signals(t.Slot!.Id) ?? default;

                long used;
                var capacity = HealthLevel.StaticCapacity();
                // The last reading is aged by the seconds since it was taken, scaled by the tape's
                // speed multiplier; e.g. 1000 remaining, 20 s elapsed, multiplier 2 gives 1000 -
                // 10 = 990.
                var remaining = tick?.AsOf is { } at
                    ? tick.Remaining - (now - at).TotalSeconds / t.SpeedMultiplier
                    : tick?.Remaining;
                if (remaining is { } rem)
                {
                    // Used bytes are capacity minus the aged remaining value, floored at zero so
                    // an aged value above capacity cannot go negative.
                    used = Math.Max((long)(capacity - rem), 0);
                }
                else if (HealthLevel.StaticFilledBytes(t.Slot!.Id) is { } filled)
                {
                    used = filled;
                }
                else
                {
                    used = 0;
                }
                
                int useFillPercent;
                // A capacity of zero or less would make the division meaningless, so fill is
                // reported as 0%.
                if (capacity <= 0)
                {
                    useFillPercent = 0;
                }
                else
                {
                    // The result is truncated and then capped at 100; e.g. 150 used of 400 gives
                    // 37.
                    useFillPercent = (int)(used * 100 / capacity);
                    if (useFillPercent > 100)
                    {
                        useFillPercent = 100;
                    }
                }
            
                return new TapeHealthEntry(
                    Label: t.Slot!.Label ?? "",
                    MountFile: FilesystemItem.Filelist(t.UidNumber, t.Slot!.Label) ?? "",
                    DataFile:  FilesystemItem.Filedata(t.UidNumber, t.Slot!.Label) ?? "",
                    ConfigUrl: string.IsNullOrEmpty(t.Slot.ConfigUrl) ? null : t.Slot.ConfigUrl,
                    TapeKind: t.Slot.IsInbox ? "inbox" : null,
                    ImportTotalBytes: t.Slot.IsInboxIdle
                        ? t.Slot.DetailTotalBytes
                        : t.Slot.IsInbox ? Math.Max(t.ImportTotalBytes, t.Slot.DetailTotalBytes) : null,
                    ImportProcessedBytes: t.Slot.IsInbox ? t.Slot.ImportProcessedBytes : null,
                    ImportPercent: t.Slot.IsInbox ? t.Slot.ImportPercent : null,
                    ImportRunning: t.Slot.IsInbox ? t.Slot.ImportRunning : null,
                    ImportCompleted: t.Slot.IsInbox ? t.Slot.ImportCompleted : null,
                    ImportErrors: t.Slot.IsInbox ? t.Slot.ImportErrors : null,
                    SpeedMultiplier: Math.Round(t.SpeedMultiplier, 3),
                    EstimateFull: t.EstimateFull,
                    IdentifiedAt: t.WhenIdentified.UtcDateTime,
                    IdentifyAttempts: sig.Attempts,
                    LastRepairAt: sig.LastRepairCompletedAt,
                    LastRepairSeverity: sig.LastRepairSeverity?.ToString(),
                    DriveProblems: t.DriveProblemCounts.Count == 0 ? null : new Dictionary<int, int>(t.DriveProblemCounts),
                    UsedCapacityBytes: used,
                    FilePercentage: tick?.FilePercentage,
                    UsedCapacityPercent: useFillPercent,
                    OperatorQueue: tick?.OperatorQueue,
                    Severity: tick?.Severity.ToString() ?? EHealthSeverity.Ok.ToString()
                );
            }).ToList();

            var labels = GetTapeLabels();

            var monitor = _controller as VolumeIdentityMonitor;
            // When the controller is wrapped in a VolumeIdentityMonitor, drive statuses are read
            // from the wrapped controller; if no IDriveStatusSource is found, every drive gets a
            // null status.
            var source = (monitor != null ? (object)monitor.Inner : _controller) as IDriveStatusSource;
            IReadOnlyDictionary<int, DriveStatusReport> statuses =
                source?.GetLastDriveStatuses().ToDictionary(s => s.DriveId)
                    ?? new Dictionary<int, DriveStatusReport>();

            var scheduler = _taskQueue.GetSnapshot().Drives.ToDictionary(d => d.DriveId);

            DriveSlot[] drivesSnap;
            lock (_drives) drivesSnap = _drives.ToArray();
            var driveEntries = drivesSnap.OrderBy(d => d.Id).Select(d =>
            {
                var status = statuses.GetValueOrDefault(d.Id);
                var sched  = scheduler.GetValueOrDefault(d.Id);
                // The drive's reported tape name is resolved through the label map to a tape id,
                // then to the tape.
                var tape   = status?.TapeName is { } tn && labels.TryGetValue(tn, out var uid)
                    ? _tapes.GetValueOrDefault(uid) : null;
                var tapeEntry = tape is null ? null
                    : tapeEntries.FirstOrDefault(t => t.MountFile == FilesystemItem.Filelist(tape.UidNumber, tape.Slot!.Label));
                // Reader work takes precedence over writer work for both the assigned and the
                // running job.
                var assigned = sched?.Reader.Assigned ?? sched?.Writer.Assigned;
                var job = sched?.Reader.Running ?? sched?.Writer.Running;
                return new DriveHealthEntry(
                    DriveId: d.Id,
                    Path: d.Path,
                    Loaded: d.Loaded,
                    TapeName: status?.TapeName,
                    Healthy: status?.Healthy,
                    AssignedFile: assigned?.SearchPath ?? assigned?.RecallFilePath,
                    AssignedAction: assigned?.GetType().Name,
                    AssignedBytesTotal: (assigned as IFileBytes)?.BytesTotal > 0 ? ((IFileBytes)assigned).BytesTotal : null,
                    ActiveFile: job?.SearchPath ?? job?.RecallFilePath,
                ActiveAction: job?.GetType().Name,
                ActiveBytesTotal: (job as IFileBytes)?.BytesTotal > 0 ? ((IFileBytes)job).BytesTotal : null,
                BlockSize: tapeEntry?.BlockSize,
                ZoneQueueDepths: sched is { } s ? new[] { s.Zone0Depth, s.Zone1Depth, s.Zone2Depth, s.Zone3Depth } : [0, 0, 0, 0],
                ZoneStealThreshold: sched?.ZoneStealThreshold ?? 0,
                AssignedWriteMbPerSec: tapeEntry?.WriteRateMbPerSec is { } wr && status?.Healthy == true && sched?.Writer.Assigned is not null ? wr : null,
                ActiveWriteMbPerSec:   tapeEntry?.WriteRateMbPerSec is { } wr2 && status?.Healthy == true && sched?.Writer.Running  is not null ? wr2 : null,
                AssignedReadMbPerSec: tapeEntry?.ReadRateMbPerSec  is { } rr  && status?.Healthy == true && sched?.Reader.Assigned is not null ? rr  : null,
                ActiveReadMbPerSec:   tapeEntry?.ReadRateMbPerSec  is { } rr2 && status?.Healthy == true && sched?.Reader.Running  is not null ? rr2 : null,
                Errors: status?.TaskError ?? new(),
                Writable: status is { Writable: { } w } && w && d.IsWritable
                );
            }).ToList();

            // The minimum severity value across all tapes is taken, and an empty tape list counts
            // as Ok.
            var severity = tapeEntries.Count == 0 ? EHealthSeverity.Ok
                : tapeEntries.Min(e => Enum.Parse<EHealthSeverity>(e.Severity));
            var status = severity switch
            {
                EHealthSeverity.Critical => "critical",
                EHealthSeverity.Warning  => "warning",
                _ => errors.Any(e => e.Severity < HealthLevel.ExpectedWarning) ? "warning" : "ok"
            };

            return new HealthReport(now, status, tapeEntries, driveEntries, errors);
        }
    }
}
