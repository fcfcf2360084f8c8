/*
 * Runs blocking tape work and tape consistency audits for the filesystem provider. A blocking
 * operation pairs a queued ReadWriteTask with a TaskCompletionSource, and waitForTape waits on it
 * in slices that end at the next warning or at the cut-off. On timeout, runBlockingTapeTask either
 * withdraws the task or leaves it running and hands its later result to a callback. The
 * per-operation counters _waitingFuseOperations, _longFuseWaits and _fuseWaitTimeouts are shared
 * by every waiting caller. An audit takes _auditLock, lists the mounted tape in one inspection
 * task, checks .idx files in several bounded batch tasks, and then stores a trimmed copy of the
 * report.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Tmds.Fuse;
using NLog;
using ZalreLor.Cache;
using ZalreLor.Copies;
using ZalreLor.Integrity;
using ZalreLor.Library;
using ZalreLor.Scheduling;
using ZalreLor.Diagnostics;
using System.Runtime.CompilerServices;

namespace ZalreLor;

public partial class FilesystemProvider : IFilesystemProvider, IFuseFileSystem, IDisposable
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    private static readonly TimeSpan DescriptorFlushInterval = TimeSpan.FromSeconds(30);
    private static readonly string[] ForbiddenTempRoots =
        {
            "/", "/tmp", "/var", "/var/tmp", "/home", "/root",
            "/etc", "/usr", "/opt", "/dev", "/proc", "/sys"
        };

    /// <summary>
    /// Read-only views of two per-operation counters: waits that reached at least one warning, and
    /// waits that hit their timeout.
    /// </summary>
    internal IReadOnlyDictionary<string, long> LongFuseWaits => _longFuseWaits;
    internal IReadOnlyDictionary<string, long> FuseWaitTimeouts => _fuseWaitTimeouts;

    /// Waits for a tape task. Without <c>timeout</c> it waits as long as it takes and
    /// logs a warning every interval; with one it gives up once the timeout has elapsed.
    private bool waitForTape(Task task, string operation, string path, TimeSpan? timeout = null)
    {
        // A task that has already finished returns at once, without touching the waiting counter.
        if (task.IsCompleted)
            return true;

        // A zero or negative LongWaitWarningInterval falls back to five minutes, which gives
        // warnings at 5, 10, 15 … minutes.
        var warningInterval = LongWaitWarningInterval > TimeSpan.Zero
            ? LongWaitWarningInterval
            : TimeSpan.FromMinutes(5);
        var stopwatch = Stopwatch.StartNew();
        var nextWarning = warningInterval;
        var warned = false;
        // Counts how many callers are currently blocked per operation; the finally block pairs
        // every increment with one decrement.
        _waitingFuseOperations.AddOrUpdate(operation, 1, (_, n) => n + 1);
        try
        {
            while (true)
            {
                ///hard cut-off only when the caller asked for one
                var elapsed = stopwatch.Elapsed;
                // Returns the task's actual state at the cut-off, so a task that finished just as
                // time ran out still counts as done.
                if (timeout.HasValue && elapsed >= timeout.Value)
                    return task.IsCompleted;
                ///wait for the next warning or the cut-off, whichever comes first
                var until = timeout.HasValue && timeout.Value < nextWarning ? timeout.Value : nextWarning;
                // The remaining time is rounded up to whole milliseconds with a floor of 1 ms, so
                // WaitAny never gets a zero wait. Example: 5-minute interval, 2-minute timeout,
                // elapsed 0 gives until = 2 min and wait = 120000 ms; on the next pass the loop
                // head returns.
                var wait = TimeSpan.FromMilliseconds(Math.Max(1, Math.Ceiling((until - elapsed).TotalMilliseconds)));
                // WaitAny returns 0 when the task finished within the wait, and -1 when the wait
                // ran out.
                if (Task.WaitAny(new[] { task }, wait) == 0)
                {
                    if (warned)
                        Log.Info("{Operation} {Path}: tape operation finished after {Elapsed:F0}s", operation, path, stopwatch.Elapsed.TotalSeconds);
                    return true;
                }
                ///WaitAny also returned on the cut-off; the loop head decides which
                if (stopwatch.Elapsed < nextWarning)
                    continue;
                // _longFuseWaits grows by one per wait, on its first warning only, however many
                // warnings follow.
                if (!warned)
                    _longFuseWaits.AddOrUpdate(operation, 1L, (_, n) => n + 1);
                warned = true;
                // Moves the next warning one interval further, so warnings stay evenly spaced from
                // the start of the wait.
                nextWarning += warningInterval;
                Log.Warn(
                    "{Operation} {Path}: still waiting for the tape after {Elapsed:F0}s ({Limit}) — check GET /scheduler and GET /health",
                    operation, path, stopwatch.Elapsed.TotalSeconds,
                    timeout is { } t ? $"gives up after {t.TotalSeconds:F0}s" : "no time limit: the data must reach tape");
            }
        }
        finally
        {
            // The decrement is clamped at zero, so the counter never goes negative.
            _waitingFuseOperations.AddOrUpdate(operation, 0, (_, n) => Math.Max(0, n - 1));
        }
    }

    /// Enqueues <paramref name="task"/> and waits for it, up to <paramref name="timeout"/>
    /// when one is given. On timeout a task that has not started yet is withdrawn when
    /// <paramref name="withdrawOnTimeout"/> is set; otherwise it is left to finish in the
    /// background and its result goes to <paramref name="onLateCompletion"/>. Timeouts
    /// are reported to the health monitor.
    private EBlockingOutcome runBlockingTapeTask(
        ReadWriteTask task,
        string operation,
        string path,
        TimeSpan? timeout,
        bool withdrawOnTimeout,
        Action<Task<ReadWriteTaskResult>> onLateCompletion,
        out Task<ReadWriteTaskResult> completion)
    {
        // RunContinuationsAsynchronously keeps whoever completes the source from running waiter
        // continuations, such as the late-completion handler, inline on its own thread.
        var completionSource = new TaskCompletionSource<ReadWriteTaskResult>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // The out value is set before enqueuing, so the caller always gets the task; after a
        // withdrawal it ends up cancelled.
        completion = completionSource.Task;
        // The queue gets the task together with its completion source; the result reaches this
        // method only through that source.
        _taskQueue.Add((task, completionSource));

        if (waitForTape(completionSource.Task, operation, path, timeout))
            return EBlockingOutcome.Completed;

        // Every timeout is counted here, whether the task is then withdrawn or left running.
        _fuseWaitTimeouts.AddOrUpdate(operation, 1L, (_, n) => n + 1);
        // Withdrawal is tried only when the caller asked for it. If TryWithdraw returns false, the
        // code falls through and treats the task as still in progress.
        if (withdrawOnTimeout && _taskQueue.TryWithdraw(completionSource))
        {
            // Cancelling the withdrawn source lets anyone holding completion see that the task
            // will never produce a result.
            completionSource.TrySetCanceled();
            Log.Error(
                "[{Operation}:EIO] {Path}: {Action} on tape {TapeId} not started within {Timeout:F0}s (tape busy or unavailable) — withdrawn, nothing was changed on tape",
                operation, path, task.Action, task.TapeId, timeout?.TotalSeconds);
            _health.RecordError(operation, tapeLabel(task.TapeId), null,
                $"{task.Action} of {path} withdrawn after {timeout?.TotalSeconds:F0}s — tape busy or unavailable");
            return EBlockingOutcome.Withdrawn;
        }

        ///completed between the wait and here
        if (completionSource.Task.IsCompleted)
            return EBlockingOutcome.Completed;

        // When a withdrawal was asked for but failed, the task is reported as running on a drive;
        // without one it is reported as pending.
        Log.Error(
            "[{Operation}] {Path}: {Action} on tape {TapeId} still {State} after {Timeout:F0}s — returning to the client; it completes in the background",
            operation, path, task.Action, task.TapeId,
            withdrawOnTimeout ? "running on a drive" : "pending", timeout?.TotalSeconds);
        _health.RecordError(operation, tapeLabel(task.TapeId), null,
            $"{task.Action} of {path} exceeded {timeout?.TotalSeconds:F0}s — left to finish in the background");

        // The handler is attached only on the StillRunning path. ContinueWith runs it right away
        // if the task has already finished, and the try/catch keeps a throwing handler from going
        // unlogged.
        if (onLateCompletion is not null)
        {
            completionSource.Task.ContinueWith(completed =>
            {
                try
                {
                    onLateCompletion(completed);
                }
                catch (Exception exception)
                {
                    Log.Error(exception, "{Operation} {Path}: late completion handler failed", operation, path);
                }
            }, TaskScheduler.Default);
        }

        return EBlockingOutcome.StillRunning;
    }

    /// <summary>
    /// Looks up the tape under the _tapes lock; gives null for an unknown tape or a tape with no
    /// slot.
    /// </summary>
    private string tapeLabel(uint tapeId)
    {
        lock (_tapes)
            return _tapes.TryGetValue(tapeId, out var tape) ? tape.Slot?.Label : null;
    }

    /// <summary>
    /// Number of drive tasks the last audit used: one listing task plus one per batch.
    /// </summary>
    internal int LastAuditTaskCount { get; private set; }

    /// <summary>Audits a tape: compares its .idx files and data files with the
    /// inventory cache, the descriptor store and the live files, and stores the result.</summary>
    public async Task<TapeAuditReport> VerifyTapeAsync(string label, CancellationToken cancellationToken = default)
    {
        var tape = findTape(label);
        // Offline tapes are rejected before the audit lock is touched.
        if (tape.IsOffline)
            throw new InvalidOperationException(
                "tape " + label + " is offline — insert it into the library and reload before auditing it");
        // A zero wait only tries the lock, so a second audit fails at once instead of queueing
        // behind the running one.
        if (!await _auditLock.WaitAsync(TimeSpan.Zero, cancellationToken))
            throw new InvalidOperationException("another consistency audit is running");
        try
        {
            var report = await runAuditAsync(tape, label, cancellationToken);
            // Only the stored copy is capped; the caller gets the full report.
            var stored = trimForStorage(report);
            // Results are keyed by label, so a new audit replaces the earlier result for the same
            // tape.
            _integrityState.Update(state => state.Audits[label] = stored);
            if (report.Consistent)
                Log.Info("Verify: tape {Label} is consistent ({Count} .idx on tape)", label, report.IdxOnTape);
            else
                Log.Warn("Verify: tape {Label} has differences: {Counts}", label,
                    string.Join(", ", report.Counts.Where(c => c.Value > 0).Select(c => $"{c.Key}={c.Value}")));
            return report;
        }
        finally
        {
            _auditLock.Release();
        }
    }

    /// <summary>Stored results of the completed audits, ordered by tape label.</summary>
    public IReadOnlyList<TapeAuditReport> GetAuditResults()
        => _integrityState.Read(state => state.Audits.Values.OrderBy(r => r.Label, StringComparer.Ordinal).ToList());

    /// <summary>Copy of the report with the text lists capped, so the persisted
    /// document stays small; counts stay the authoritative numbers.</summary>
    private static TapeAuditReport trimForStorage(TapeAuditReport report)
    {
        // A JSON round trip makes an independent copy, so capping its lists leaves the returned
        // report untouched.
        var stored = JsonSerializer.Deserialize<TapeAuditReport>(
            JsonSerializer.SerializeToUtf8Bytes(report))!;
        // Cap keeps the first 500 entries. Lists that are sorted keep their first 500 in ordinal
        // order; the mismatch lists keep the first 500 in tape read order.
        Cap(stored.MissingOnTape);
        Cap(stored.ExtraOnTape);
        Cap(stored.MissingInStore);
        Cap(stored.LiveWithoutIdx);
        Cap(stored.NotInFilesystem);
        Cap(stored.DataMissing);
        Cap(stored.DataWithoutIdx);
        Cap(stored.UnreadableIdx);
        Cap(stored.PathMismatches);
        Cap(stored.SizeMismatches);
        Cap(stored.HashMismatches);
        return stored;
    }

    private async Task<TapeAuditReport> runAuditAsync(TapeInventoryInfo tape, string label, CancellationToken ct)
    {
        var report = new TapeAuditReport { Label = label, StartedUtc = DateTime.UtcNow };
        // Set inside the inspection callback; it stays null if the callback never ran.
        AuditListing listing = null;
        var tasks = 0;
        ///pass 1: the listing (.idx names and sizes) and the volume identity
        await executeInspectionAsync(tape, false, (t, mountPoint, token) =>
        {
            listing = listMountedTapeForAudit(t, label, mountPoint, report);
            return ValueTask.CompletedTask;
        }, ct, true);
        // tasks counts each executeInspectionAsync call, listing included.
        tasks++;
        // A missing listing means the first task never called back, so the audit stops here.
        var ready = listing ?? throw new InvalidOperationException("the audit did not run");
        var next = 0;
        while (next < ready.OrderedIdx.Count)
        {
            // from is copied on each pass so the lambda sees this batch's start, while next takes
            // the batch's return value. Example: 2300 .idx files and 1000 files per batch give
            // batches from 0, 1000 and 2000, and a task count of 4.
            var from = next;
            await executeInspectionAsync(tape, false, async (_, mountPoint, token) =>
                next = await auditIdxBatchAsync(ready, from, mountPoint, report, token), ct, true);
            tasks++;
            ///a batch that made no progress would loop forever
            if (next <= from)
                throw new InvalidOperationException("the audit made no progress");
        }

        LastAuditTaskCount = tasks;
        // These three lists are filled in read order across batches, so they are sorted here; the
        // listing pass adds its lists already sorted.
        report.MissingInStore.Sort(StringComparer.Ordinal);
        report.DataMissing.Sort(StringComparer.Ordinal);
        report.UnreadableIdx.Sort(StringComparer.Ordinal);
        // Counts are taken from the full lists before any capping, so a stored report keeps the
        // true totals.
        report.Counts = new Dictionary<string, int>
        {
            ["missing_on_tape"] = report.MissingOnTape.Count,
            ["extra_on_tape"] = report.ExtraOnTape.Count,
            ["missing_in_store"] = report.MissingInStore.Count,
            ["live_without_idx"] = report.LiveWithoutIdx.Count,
            ["not_in_filesystem"] = report.NotInFilesystem.Count,
            ["data_missing"] = report.DataMissing.Count,
            ["data_without_idx"] = report.DataWithoutIdx.Count,
            ["unreadable_idx"] = report.UnreadableIdx.Count,
            ["path_mismatches"] = report.PathMismatches.Count,
            ["size_mismatches"] = report.SizeMismatches.Count,
            ["hash_mismatches"] = report.HashMismatches.Count
        };
        // A tape is consistent only with every count at zero and no volume identity flag.
        report.Consistent = report.Counts.Values.All(c => c == 0) && !report.VolumeIdentityChanged;
        report.FinishedUtc = DateTime.UtcNow;
        return report;
    }

    private AuditListing listMountedTapeForAudit(
        TapeInventoryInfo tape, string label, string mountPoint, TapeAuditReport report)
    {
        report.VolumeUuid = _readVolumeUuid(mountPoint);
        report.KnownVolumeUuid = knownVolumeUuid(label);
        var cached = _inventoryCache.Get(label);
        report.CachedVolumeUuid = cached?.VolumeUuid;
        // Identity is suspect if already flagged, or if the UUID read from tape differs, ignoring
        // case, from the cached or the known UUID. When no UUID could be read, only the flag
        // counts.
        report.VolumeIdentityChanged = isVolumeIdentitySuspect(label)
            || (report.VolumeUuid is not null
                && ((report.CachedVolumeUuid is not null && !string.Equals(report.CachedVolumeUuid, report.VolumeUuid, StringComparison.OrdinalIgnoreCase))
                    || (report.KnownVolumeUuid is not null && !string.Equals(report.KnownVolumeUuid, report.VolumeUuid, StringComparison.OrdinalIgnoreCase))));

        var idxOnTape = new HashSet<string>(StringComparer.Ordinal);
        var dataOnTape = new Dictionary<string, long>(StringComparer.Ordinal);
        // Only top-level files are listed; .idx files give basenames, extensionless files are data
        // files with their sizes, and other extensions are ignored.
        foreach (var info in new DirectoryInfo(mountPoint).EnumerateFiles())
        {
            if (string.Equals(info.Extension, ".idx", StringComparison.Ordinal))
                idxOnTape.Add(Path.GetFileNameWithoutExtension(info.Name));
            else if (info.Extension.Length == 0) // data file member: name = basename
                dataOnTape[info.Name] = info.Length;
        }
        /// Tombstoned basenames are already deleted for the client, so they are
        /// neither reported as extra on tape nor as missing from the filesystem.
        var tombstoned = idxOnTape.Where(b => _tombstones.Contains(b)).ToHashSet(StringComparer.Ordinal);
        // live is every .idx basename that is not tombstoned; only these are checked in the
        // batches.
        var live = idxOnTape.Where(b => !tombstoned.Contains(b)).ToHashSet(StringComparer.Ordinal);
        report.IdxOnTape = idxOnTape.Count;
        report.TombstonedOnTape = tombstoned.Count;
        report.HasCacheEntry = cached is not null;
        if (cached is not null)
        {
            var cachedNames = cached.Basenames.ToHashSet(StringComparer.Ordinal);
            report.InCache = cachedNames.Count;
            // MissingOnTape compares against all .idx files, tombstoned ones included, while
            // ExtraOnTape uses only live ones. Without a cache entry both lists stay empty.
            report.MissingOnTape.AddRange(cachedNames.Where(b => !idxOnTape.Contains(b)).Order(StringComparer.Ordinal));
            report.ExtraOnTape.AddRange(live.Where(b => !cachedNames.Contains(b)).Order(StringComparer.Ordinal));
        }

        // Files collected for this tape's id. LiveWithoutIdx checks them against every .idx file,
        // including tombstoned ones.
        var liveFiles = collectLiveFiles(tape.Id);
        report.LiveFiles = liveFiles.Count;
        var liveBasenames = liveFiles.Select(f => f.Basename).ToHashSet(StringComparer.Ordinal);
        report.LiveWithoutIdx.AddRange(liveFiles.Where(f => !idxOnTape.Contains(f.Basename))
            .Select(f => f.Path + " (" + f.Basename + ")").Order(StringComparer.Ordinal));
        report.NotInFilesystem.AddRange(live.Where(b => !liveBasenames.Contains(b))
            .Order(StringComparer.Ordinal));

        // Data files whose basename has no .idx file on the tape at all.
        report.DataWithoutIdx.AddRange(dataOnTape.Keys.Where(b => !idxOnTape.Contains(b))
            .Order(StringComparer.Ordinal));
        // Orders the live .idx paths using their LTFS extended attributes; Item1 holds the ordered
        // paths, which are turned back into basenames for the batches.
        var ordered = TapeReadOrder.Order(live
            .Select(basename => Path.Combine(mountPoint, basename + ".idx")).ToList(), LtfsXattr.TryGet)
            .Item1
            .Select(p => Path.GetFileNameWithoutExtension(p))
            .ToList();
        return new AuditListing(ordered, dataOnTape);
    }

    /// One drive task: audits .idx files starting at <paramref name="from"/> until
    /// AuditBatchFiles files or AuditBatchTime have passed, so that auditing a large
    /// tape never holds the drive in one long task.
    private async ValueTask<int> auditIdxBatchAsync(
        AuditListing listing, int from, string mountPoint, TapeAuditReport report, CancellationToken ct)
    {
        var started = DateTime.UtcNow;
        var index = from;
        var ordered = listing.OrderedIdx;
        while (index < ordered.Count)
        {
            // The index > from test makes every batch handle at least one file, which keeps the
            // no-progress check in runAuditAsync from tripping. Example: 1000 files per batch
            // starting at 2000 stops before index 3000.
            if (index > from && (index - from >= AuditBatchFiles || DateTime.UtcNow - started >= AuditBatchTime))
                break;
            ct.ThrowIfCancellationRequested();
            var basename = ordered[index];
            // Tombstoned basenames are skipped but still advance the index.
            if (!_tombstones.Contains(basename))
            {
                FileDescriptor onTape;
                try
                {
                    await using var stream = File.OpenRead(Path.Combine(mountPoint, basename + ".idx"));
                    // A null result becomes an InvalidDataException and so is reported as an
                    // unreadable .idx.
                    onTape = await JsonSerializer.DeserializeAsync<FileDescriptor>(stream, cancellationToken: ct)
                        ?? throw new InvalidDataException("empty descriptor");
                }
                catch (FileNotFoundException) when (_tombstones.Contains(basename))
                {
                    // Advances past the file without recording anything.
                    index++;
                    continue; // purged while the batch was running — gone, not missing
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    // Cancellation is excluded from this catch so it ends the audit; any other
                    // error is recorded with its message and the batch goes on.
                    report.UnreadableIdx.Add(basename + ": " + exception.Message);
                    index++;
                    continue;
                }

                // With no data file, the basename counts as missing data. Partial descriptors skip
                // the comparison of data size against the .idx size.
                if (!listing.DataOnTape.TryGetValue(basename, out var sizeOnTape))
                    report.DataMissing.Add(basename);
                else if (!onTape.IsPartialFileDescriptor && sizeOnTape != (long)onTape.Size)
                    report.SizeMismatches.Add(new AuditMismatch
                    {
                        Basename = basename, Between = "data file vs tape .idx",
                        Expected = onTape.Size.ToString(), Actual = sizeOnTape.ToString()
                    });

                // The store entry is looked up by basename; its path, size and hash are compared
                // with the tape's .idx.
                var inStore = _fileDescriptorStore.GetEntry(basename);
                if (inStore is null)
                    report.MissingInStore.Add(basename);
                else
                {
                    if (!string.Equals(inStore.Path, onTape.Path, StringComparison.Ordinal))
                        report.PathMismatches.Add(new AuditMismatch
                        {
                            Basename = basename, Between = "store vs tape .idx",
                            Expected = onTape.Path, Actual = inStore.Path
                        });
                    // Unlike the data file check, this size comparison also applies to partial
                    // descriptors.
                    if (inStore.Size != onTape.Size)
                        report.SizeMismatches.Add(new AuditMismatch
                        {
                            Basename = basename, Between = "store vs tape .idx",
                            Expected = onTape.Size.ToString(), Actual = inStore.Size.ToString()
                        });
                    /// Hashes are compared only when both sides have one.
                    if (inStore.Sha256 is not null && onTape.Sha256 is not null
                        && !ContentHash.Matches(inStore.Sha256, onTape.Sha256))
                        report.HashMismatches.Add(new AuditMismatch
                        {
                            Basename = basename, Between = "store vs tape .idx",
                            Expected = onTape.Sha256, Actual = inStore.Sha256
                        });
                }
            }
            index++;
        }
        // The returned index is where the next batch starts; it equals the count once every file
        // is done.
        return index;
    }

    private async Task unloadTapeOnStopAsync(DriveSlot drive)
    {
        // Unloads with CancellationToken.None, so the unload is not interrupted.
        var tape = drive.Tape;
        try
        {
            Log.Info("StopAsync: unloading tape {TapeId} from drive {DriveId}", tape.Id, drive.Id);
            await _controller.UnloadDriveAsync(drive, CancellationToken.None);
            // Load state is cleared only after a successful unload. On failure the error is only
            // logged, and the tape stays marked loaded.
            tape.IsLoaded = false;
            tape.MountingPoint = null;
            Log.Info("StopAsync: tape {TapeId} unloaded successfully", tape.Id);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "StopAsync: failed to unload tape {TapeId} from drive {DriveId}",
                tape.Id, drive.Id);
        }
    }

    static readonly TimeSpan IdxProgressLogInterval = TimeSpan.FromSeconds(30);
    static readonly TimeSpan RecentErrorWindow = TimeSpan.FromHours(1);
    static readonly string[] CopyFileExtensions = { "fo4", "mo4" };
    /// <summary>
    /// Wraps a value and its label pairs into one sample.
    /// </summary>
    internal static PrometheusTextWriter.Sample metricSample(double v, params (string, string)[] l) => new(v, l);
    internal static string driveIdLabel(TapeWorkQueue.DriveSnapshot d) => d.DriveId.ToString();
    /// <summary>
    /// Trims the list in place to its first 500 entries; shorter lists are left unchanged.
    /// </summary>
    internal static void Cap<T>(List<T> list) { if (list.Count > 500) list.RemoveRange(500, list.Count - 500); }

    private sealed partial record ScannedFile(CatalogFile File, string Basename, uint TapeId, bool IsPartDescriptor);
}
