/*
 * Builds the driver's monitoring page as metrics text by writing, in a fixed order, families for
 * the scheduler queues, drives, tape inventory and health, reclamation, blocked FUSE callbacks,
 * persistent stores and caches into one PrometheusTextWriter. Each section reads its source once
 * into a local snapshot or copy, then projects it into labelled samples. Tape numbers are turned
 * into readable labels by one local helper that all tape-labelled families share. The caller
 * supplies the filesystem state string, which is written first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Tmds.Fuse;
using ZalreLor.Diagnostics;
using ZalreLor.Scheduling;

namespace ZalreLor
{
    public partial class FilesystemProvider : IFilesystemProvider, IFuseFileSystem, IDisposable
    {
        /// <summary>
        /// The result is the writer's accumulated text. Families appear in the order they are
        /// written here, and within a family samples keep the order of their source sequence.
        /// </summary>
        public string RenderMetrics(string filesystemState)
        {
            PrometheusTextWriter w = new PrometheusTextWriter();
            DriverMetrics.WriteFilesystemState(w, filesystemState);

            // The snapshot is taken once, so every queue and drive family below reads the same
            // object instead of querying _taskQueue again for each metric.
            TapeWorkQueue.Snapshot q = _taskQueue.GetSnapshot();
            var labels = GetTapeLabels();
            // When a tape has no known label, the number itself is used, formatted with the
            // invariant culture so the output does not vary with locale. For example, tape 7 with
            // no entry in labels becomes "7".
            string TapeLabel(uint number) => labels.TryGetValue(number, out string label) ? label : number.ToString(CultureInfo.InvariantCulture);
            // The local depth is clamped with Math.Max, so a negative value shows as 0. The tape
            // depth adds normal and high-priority waits across all tape queues, so with no tape
            // queues it is 0.
            w.Family("eldalin_tape_queue_depth", "gauge", "Tasks waiting in a scheduler queue.",
                [metricSample(q.WriteQueueDepth, ("queue", "write")),
                metricSample(Math.Max(0, q.LocalQueueDepth), ("queue", "local")),
                metricSample(q.TapeQueues.Sum(t => t.Depth), ("queue", "tape"))]);
            w.Gauge("eldalin_tape_write_queue_oldest_wait_seconds", "Age of the oldest queued write.", q.WriteQueueOldestWaitSeconds);
            // There is one sample per tape queue, using the same normal-plus-high sum, so these
            // values add up to the "tape" sample of the aggregate family above.
            w.Family("eldalin_tape_tape_queue_depth", "gauge", "Tasks waiting for a specific tape.",
                q.TapeQueues.Select(t => metricSample(t.Depth, ("tape", TapeLabel(t.TapeId)))));
            w.Family("eldalin_tape_tape_queue_oldest_wait_seconds", "gauge", "Age of the oldest task waiting for a specific tape.",
                q.TapeQueues.Select(t => metricSample(t.OldestWaitSeconds, ("tape", TapeLabel(t.TapeId)))));
            w.Counter("eldalin_tape_tasks_enqueued_total", "Tasks queued since start.", q.Enqueued);
            w.Family("eldalin_tape_tasks_finished_total", "counter", "Tasks finished since start, by outcome.",
                [metricSample(q.Completed, ("outcome", "completed")),
                metricSample(q.Failed, ("outcome", "failed")),
                metricSample(q.Cancelled, ("outcome", "cancelled"))]);
            w.Counter("eldalin_tape_tasks_requeued_total", "Tasks put back because their tape was busy.", q.Requeued);
            // Each WaitTimes entry becomes one action-labelled series built from its Seconds and
            // Count. The longest wait is emitted separately below as a gauge with the same action
            // label.
            w.Summary("eldalin_tape_task_wait_seconds", "Time tasks waited in a queue before a drive took them.",
                q.WaitTimes.Select(t => (t.AverageSeconds * t.Count, t.Count, new[] { ("action", t.Action) })));
            w.Family("eldalin_tape_task_wait_seconds_max", "gauge", "Longest queue wait, by action.",
                q.WaitTimes.Select(t => metricSample(t.MaxSeconds, ("action", t.Action))));
            w.Summary("eldalin_tape_task_run_seconds", "Task execution time on a drive, including tape loads.",
                q.RunTimes.Select(t => (t.AverageSeconds * t.Count, t.Count, new[] { ("action", t.Action) })));
            w.Family("eldalin_tape_task_run_seconds_max", "gauge", "Longest task execution, by action.",
                q.RunTimes.Select(t => metricSample(t.MaxSeconds, ("action", t.Action))));

            IReadOnlyList<TapeWorkQueue.DriveSnapshot> drives = q.Drives;
            w.Family("eldalin_tape_drive_busy", "gauge", "1 while the drive runs a task.",
                drives.Select(d => metricSample(d.CurrentAction != null ? 1 : 0, ("drive", driveIdLabel(d)))));
            w.Family("eldalin_tape_drive_current_task_seconds", "gauge", "How long the drive's current task has been running.",
                drives.Select(d => metricSample(d.CurrentRunningSeconds ?? 0, ("drive", driveIdLabel(d)))));
            // Drives with no tape are left out rather than reported as 0, so the family only lists
            // current drive and tape pairs. The filter also ensures that d.LoadedTapeId.Value is only read
            // when a value is present.
            w.Family("eldalin_tape_drive_tape_loaded", "gauge", "Tape currently loaded in the drive (value 1).",
                drives.Where(d => d.LoadedTapeId != null).Select(d => metricSample(1, ("drive", driveIdLabel(d)), ("tape", TapeLabel(d.LoadedTapeId.Value)))));
            w.Family("eldalin_tape_drive_tasks_processed_total", "counter", "Tasks processed by the drive.",
                drives.Select(d => metricSample(d.Processed, ("drive", driveIdLabel(d)))));
            w.Family("eldalin_tape_drive_tape_loads_total", "counter", "Tape loads (swaps) performed by the drive.",
                drives.Select(d => metricSample(d.TapeLoads, ("drive", driveIdLabel(d)))));
            w.Family("eldalin_tape_drive_requeues_total", "counter", "Tasks the drive had to put back.",
                drives.Select(d => metricSample(d.Requeues, ("drive", driveIdLabel(d)))));
            w.Family("eldalin_tape_drive_read_bytes_total", "counter", "Bytes read from tape by the drive.",
                drives.Select(d => metricSample(d.ReadBytes, ("drive", driveIdLabel(d)))));
            w.Family("eldalin_tape_drive_read_seconds_total", "counter", "Time spent in completed reads.",
                drives.Select(d => metricSample(d.ReadSeconds, ("drive", driveIdLabel(d)))));
            w.Family("eldalin_tape_drive_written_bytes_total", "counter", "Bytes written to tape by the drive.",
                drives.Select(d => metricSample(d.WrittenBytes, ("drive", driveIdLabel(d)))));
            w.Family("eldalin_tape_drive_write_seconds_total", "counter", "Time spent in completed writes.",
                drives.Select(d => metricSample(d.WriteSeconds, ("drive", driveIdLabel(d)))));

            TapeInventoryInfo[] tapes;
            // The inventory is copied under the lock so it is not enumerated while another thread
            // changes it. Samples are then built from the array outside the lock, sorted by number
            // for a stable output order.
            lock (_tapes) tapes = _tapes.Values.OrderBy(t => t.Id).ToArray();
            w.Gauge("eldalin_tape_tapes", "Tapes in the inventory.", tapes.Length);
            w.Family("eldalin_tape_tape_free_bytes", "gauge", "Free space reported by LTFS.",
                tapes.Select(t => metricSample(t.FreeSpace, ("tape", TapeLabel(t.Id)))));
            w.Family("eldalin_tape_tape_total_bytes", "gauge", "Capacity reported by LTFS (0 = not known yet).",
                tapes.Select(t => metricSample(t.TotalSpace, ("tape", TapeLabel(t.Id)))));
            w.Family("eldalin_tape_tape_read_only", "gauge", "1 when the tape is read-only (full / write-protected).",
                tapes.Select(t => metricSample(t.IsReadOnly ? 1 : 0, ("tape", TapeLabel(t.Id)))));
            w.Family("eldalin_tape_tape_draining", "gauge", "1 while the tape is excluded from writes by reclamation.",
                tapes.Select(t => metricSample(t.IsDraining ? 1 : 0, ("tape", TapeLabel(t.Id)))));
            // Health entries are keyed by their own Label string and sorted ordinally, so these
            // samples use h.Label directly rather than the TapeLabel lookup.
            IReadOnlyDictionary<string, LtfsMediaHealth> health = _health.Snapshot();
            w.Family("eldalin_tape_tape_health_severity", "gauge", "LTFS media health from the last load: 0 critical, 1 warning, 2 unknown, 3 ok.",
                health.Values.OrderBy(h => h.Label, StringComparer.Ordinal)
                    .Select(h => metricSample((int)h.Severity, ("tape", h.Label))));
            w.Gauge("eldalin_tape_recent_errors", "Errors in the /health recent-errors list.", _health.RecentErrors().Count);

            // The property is read once so that the running gauge and the job families report the
            // same job. A job whose FinishedUtc is set counts as not running but is still
            // described below as the last job.
            ReclamationJob reclamation = CurrentReclamation;
            w.Gauge("eldalin_tape_reclamation_running", "1 while a reclamation drain runs.",
                reclamation != null && !reclamation.FinishedUtc.HasValue ? 1 : 0);
            // The job families are written only when a job exists, so before any reclamation they
            // are absent rather than zero.
            if (reclamation != null)
            {
                w.Family("eldalin_tape_reclamation_files", "gauge", "Files of the current / last reclamation job.",
                    [metricSample(reclamation.TotalFiles, ("tape", reclamation.Label), ("kind", "total")),
                    metricSample(reclamation.MovedFiles, ("tape", reclamation.Label), ("kind", "moved")),
                    metricSample(reclamation.SkippedFiles, ("tape", reclamation.Label), ("kind", "skipped"))]);
                w.Family("eldalin_tape_reclamation_moved_bytes", "gauge", "Bytes moved by the current / last reclamation job.",
                    [metricSample(reclamation.MovedBytes, ("tape", reclamation.Label))]);
            }
            w.Gauge("eldalin_tape_reclamation_state_entries", "Tapes with a persisted reclamation state.", _reclamationState.Snapshot().Count);

            // The three callback dictionaries are sorted by key for a deterministic order. An
            // empty dictionary yields a family with no samples.
            w.Family("eldalin_tape_fuse_waiting_operations", "gauge", "FUSE callbacks currently blocked on tape work.",
                WaitingFuseOperations.OrderBy(x => x.Key).Select(x => metricSample(x.Value, ("callback", x.Key))));
            w.Family("eldalin_tape_fuse_long_waits_total", "counter", "FUSE waits that exceeded the long-wait warning interval.",
                LongFuseWaits.OrderBy(x => x.Key).Select(x => metricSample(x.Value, ("callback", x.Key))));
            w.Family("eldalin_tape_fuse_wait_timeouts_total", "counter", "FUSE waits abandoned after their timeout.",
                FuseWaitTimeouts.OrderBy(x => x.Key).Select(x => metricSample(x.Value, ("callback", x.Key))));

            // Each store's Count becomes one sample labelled with a fixed store name.
            w.Family("eldalin_tape_store_entries", "gauge", "Entries in the persistent stores.",
                [metricSample(_fileDescriptorStore.Count, ("store", "descriptors")),
                metricSample(_tombstones.Count, ("store", "tombstones")),
                metricSample(_storageMetadata.Count, ("store", "storage_metadata")),
                metricSample(_inventoryCache.Count, ("store", "inventory_cache")),
                metricSample(_contentCache.Count, ("store", "metadata_content"))]);
            w.Gauge("eldalin_tape_metadata_cache_bytes", "Bytes in the local metadata content cache.", _contentCache.TotalBytes);
            w.Family("eldalin_tape_metadata_cache_opens_total", "counter", "Read-only opens of cacheable metadata files.",
                [metricSample(ContentCacheHits, ("result", "hit")), metricSample(ContentCacheMisses, ("result", "miss"))]);
            w.Gauge("eldalin_tape_data_cache_bytes", "Bytes in the local data (.db4) cache.", _dataCache.TotalBytes);
            // Staged bytes are reported apart from the data cache size, so parts still waiting to
            // be assembled are not counted in eldalin_tape_data_cache_bytes.
            w.Gauge("eldalin_tape_data_staging_bytes", "Bytes of database parts staged by the backfill, not yet assembled.", DataStagingBytes);
            w.Family("eldalin_tape_data_cache_opens_total", "counter", "Read-only opens of cacheable databases.",
                [metricSample(DataCacheHits, ("result", "hit")), metricSample(DataCacheMisses, ("result", "miss"))]);
            // Although the name ends in _total, this is written as a gauge of PrefetchedFiles, not
            // as a counter.
            w.Gauge("eldalin_tape_metadata_cache_prefetched_total", "Files cached by read-ahead after a miss.", PrefetchedFiles);
            w.Gauge("eldalin_tape_descriptor_store_pending", "Descriptors not flushed to disk yet.", _fileDescriptorStore.PendingCount);
            w.Gauge("eldalin_tape_tree_mappings", "Filesystem nodes mapped to an on-tape file.", _nodeToPath.Count);

            // All families have been written, so the text is complete and is returned as one
            // string.
            return w.ToString();
        }
    }
}
