/*
 * Runs the tape side of the filesystem. The constructor vets and empties the session cache and
 * tree directories, opens the persistent stores, and then starts three background loops. Callers
 * hand a ReadWriteTask to ExecuteTaskAsync, which queues it with a completion source. Per-drive
 * workers take jobs from the queue and run them through processFileActionAsync, then complete the
 * source, fail it, or requeue the job when a tape switch is needed. A separate worker runs
 * drive-free jobs, a timer loop persists pending file descriptors, and Dispose cancels the loops
 * and closes the stores.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Tmds.Fuse;
using ZoneTree;
using Tmds.Linux;
using System.Threading.Channels;
using ZoneTree.AbstractFileStream;
using ZoneTree.Options;
using ZoneTree.Serializers;
using ZalreLor.Cache;
using ZalreLor.Copies;
using ZalreLor.Integrity;
using ZalreLor.Reclamation;
using ZalreLor.Library;
using ZalreLor.Scheduling;
using ZalreLor.Streams;
namespace ZalreLor;

public partial class FilesystemProvider : IFilesystemProvider, IFuseFileSystem, IDisposable
{
    private readonly ConcurrentDictionary<ulong, byte[]> _cachedReads = new();
    private readonly object _backfillLock = new();
    private readonly object _headerRepairLock = new();
    private readonly ConcurrentDictionary<ulong, string> _nodeToPath = new();
    private readonly object _treeLock = new();
    /// <summary>
    /// _tapes is a concurrent dictionary, yet the methods here also lock on it. That way,
    /// multi-step lookups such as choosing a write target see a consistent set of tapes against
    /// other code that takes the same lock.
    /// </summary>
    private readonly ConcurrentDictionary<uint, TapeInventoryInfo> _tapes = new();
    /// <summary>
    /// Plain list, so every read takes lock(_drives), and the read/write loop works on a copy.
    /// </summary>
    private readonly List<DriveSlot> _drives = new();
    private readonly CancellationTokenSource _cts = new();
    private readonly CancellationTokenSource _flushCts = new();
    private readonly ConcurrentDictionary<ulong, ReadStream> _readStreams = new();
    private readonly ConcurrentDictionary<ulong, WriteStream> _writeStreams = new();
    private readonly ConcurrentDictionary<ulong, FileStream> _lockStreams = new();

    /// <summary>
    /// 256 × 1,048,576 = 268,435,456 bytes, that is 256 MiB. It is internal and settable, so it can
    /// be changed after construction.
    /// </summary>
    internal long WritePartThresholdBytes { get; set; } = 256L * 1_048_576L;

    // Data-cache handles + per-tape-path fill single-flight + known-good volume IDs.
    private readonly ConcurrentDictionary<ulong, FileStream> _dataCacheStreams = new();
    // One in-flight cache fill per tape path.
    private readonly ConcurrentDictionary<string, Lazy<Task<bool>>> _dataCacheFills = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, string> _knownVolumeUuids = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, byte> _volumeIdentitySuspects = new(StringComparer.Ordinal);

    /// <summary>
    /// Held as a delegate that defaults to LtfsVolumeIdentity.TryRead, so the volume-identity
    /// lookup can be replaced. Its result is nullable.
    /// </summary>
    private Func<string, string?> _readVolumeUuid = LtfsVolumeIdentity.TryRead;

    private ZalreLor.Diagnostics.TapeHealthMonitor _health = new(null);
    public ZalreLor.Diagnostics.StartupProgress StartupProgress { get; } = new(null);

    private readonly ConcurrentDictionary<uint, OfflineTapeDetails> _offlineDetails = new();

    /// <summary>
    /// Volatile array reference: a reader sees either the old or the new whole array, as long as
    /// writers swap the array rather than edit it in place.
    /// </summary>
    private volatile string[] _libraryLabels = Array.Empty<string>();
    private ZalreLor.Setup.PerformanceSettings _performance = ZalreLor.Setup.PerformanceSettings.Default;

    internal TimeSpan PrefetchCooldown { get; set; } = TimeSpan.FromMinutes(5);
    private readonly object _prefetchLock = new();
    /// <summary>
    /// Plain Dictionary and HashSet, unlike the concurrent maps around them, so any concurrent use
    /// needs an outside lock.
    /// </summary>
    private readonly Dictionary<string, DateTime> _prefetchStarted = new(StringComparer.Ordinal);
    private readonly HashSet<string> _prefetchRunning = new(StringComparer.Ordinal);
    private readonly object _reclamationLock = new();
    private readonly object _scrubLock = new();

    private readonly ConcurrentDictionary<string, string> _relocatedFrom = new(StringComparer.Ordinal);

    internal TimeSpan LongWaitWarningInterval { get; set; } = TimeSpan.FromMinutes(5);
    internal TimeSpan UnlinkTimeout { get; set; } = TimeSpan.FromMinutes(15);
    internal TimeSpan ReleaseCleanupTimeout { get; set; } = TimeSpan.FromMinutes(15);
    // Fuse-op wait state: current waiters, per-op logged-wait counts, and TIMEOUT counts.
    private readonly ConcurrentDictionary<string, int> _waitingFuseOperations = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, long> _longFuseWaits = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, long> _fuseWaitTimeouts = new(StringComparer.Ordinal);
    /// <summary>
    /// A semaphore with one slot acts as a mutex that can be held across an await, which a lock
    /// statement cannot.
    /// </summary>
    private readonly SemaphoreSlim _auditLock = new(1, 1);

    internal int AuditBatchFiles { get; set; } = 256;
    internal TimeSpan AuditBatchTime { get; set; } = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Order matters. The inputs are checked and the temp root vetted before anything is created or
    /// deleted. The stores are opened next, then the session tree is rebuilt from an empty
    /// directory, and only then do the workers start.
    /// </summary>
    public FilesystemProvider(ITapeLibraryController controller, DirectoryInfo persistentDatabaseDirectory, DirectoryInfo temporaryDirectory)
    {
        ArgumentNullException.ThrowIfNull(temporaryDirectory);
        ArgumentNullException.ThrowIfNull(controller);

        // Normalise then compare against hard-forbidden mount/home roots.
        // Deleting the contents of any of these would be catastrophic.
        string normTemp = Path.TrimEndingDirectorySeparator(Path.GetFullPath(temporaryDirectory.FullName));
        // Because of the trim, a configured path with a trailing separator compares equal to the
        // same root without one. The match is ordinal, so paths that differ only in case count as
        // different.
        foreach (string forbidden in ForbiddenTempRoots)
        {
            if (string.Equals(normTemp, forbidden, StringComparison.Ordinal))
            {
                throw new ArgumentException(
                    $"Refusing to use '{normTemp}' as the temporary directory. " +
                    $"Configure 'cache' to a dedicated subdirectory (e.g. '{forbidden}/eldalin-fusetape').",
                    nameof(temporaryDirectory));
            }
        }

        // Create does nothing when the directory already exists.
        temporaryDirectory.Create();

        var tempDir = temporaryDirectory.CreateSubdirectory("cache");
        var dbDir = temporaryDirectory.CreateSubdirectory("db");

        // Clean the cache directory on startup.
        foreach (FileInfo file in tempDir.EnumerateFiles()) file.Delete();
        foreach (DirectoryInfo directory in tempDir.EnumerateDirectories()) directory.Delete(recursive: true);

        _fileDescriptorStore = new FileDescriptorStore(persistentDatabaseDirectory);
        _taskQueue = new TapeWorkQueue(null, resolveReadPosition);
        _inventoryCache = new TapeInventoryCacheStore(persistentDatabaseDirectory.CreateSubdirectory("tape-inventory"));
        _tombstones = new TombstoneStore(persistentDatabaseDirectory.CreateSubdirectory("tombstones"));
        _reclamationState = new ReclamationStateStore(persistentDatabaseDirectory.CreateSubdirectory("reclamation"));
        _storageMetadata = new StorageMetadataStore(persistentDatabaseDirectory.CreateSubdirectory("storage-metadata"));
        _contentCache = new MetadataContentCache(persistentDatabaseDirectory.CreateSubdirectory("metadata-content"));
        _dataCache = createDataCache(persistentDatabaseDirectory);
        _dataStaging = createDataStaging(persistentDatabaseDirectory);
        _integrityState = new IntegrityStateStore(persistentDatabaseDirectory.CreateSubdirectory("integrity"));

        // Later tape loads go through the controller returned by withVolumeIdentityMonitor, not
        // through the one passed in.
        _controller = withVolumeIdentityMonitor(controller);
        _temporaryDirectory = tempDir;

        // Wipe any stale DB files before opening.
        foreach (FileInfo file in dbDir.EnumerateFiles()) file.Delete();
        foreach (DirectoryInfo directory in dbDir.EnumerateDirectories()) directory.Delete(recursive: true);

        // The db directory is emptied just above, so the tree starts empty on every run and
        // nothing in it survives a restart. The write-ahead log is turned off accordingly.
        _fileSystemTree = new ZoneTreeFactory<string, FileNode>()
            .SetDataDirectory(dbDir.FullName)
            .ConfigureWriteAheadLogOptions(o =>
            {
                o.WriteAheadLogMode = WriteAheadLogMode.None;
            })
            .SetKeySerializer(new Utf8StringSerializer())
            .SetValueSerializer(new StructSerializer<FileNode>())
            .OpenOrCreate();

        // Runs synchronously to completion before the admission check is installed and before any
        // loop starts.
        StopAsync(unloadTapes: false, resetLibrary: false).GetAwaiter().GetResult();
        // Set before the workers start, so queued tasks are checked by rejectTaskForOfflineTape
        // from the first take.
        _taskQueue.AdmissionCheck = rejectTaskForOfflineTape;
        _readWriteTask = Task.Run(readWriteLoop);
        // The continuation only logs; a faulted loop is not restarted.
        _readWriteTask.ContinueWith(t =>
        {
            Log.Fatal(t.Exception!.GetBaseException(), "readWriteLoop: unhandled exception — tape I/O is permanently dead for this session; restart the process");
        }, TaskContinuationOptions.OnlyOnFaulted);
        // The flush loop watches _flushCts rather than _cts, so it has its own cancellation.
        _descriptorFlushTask = Task.Run(descriptorFlushLoop);
        _localWorkerTask = Task.Run(localWorkerLoop);
        _localWorkerTask.ContinueWith(t =>
        {
            Log.Fatal(t.Exception!.GetBaseException(), "localWorkerLoop: unhandled exception — /locks and cache operations are dead for this session; restart the process");
        }, TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>
    /// Wakes every DescriptorFlushInterval and calls FlushAsync only when the store reports pending
    /// entries. A failed flush is logged and tried again on the next tick. Cancelling _flushCts
    /// ends the loop, whether it is waiting or flushing.
    /// </summary>
    private async Task descriptorFlushLoop()
    {
        var ct = _flushCts.Token;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(DescriptorFlushInterval, ct);
                int pending = _fileDescriptorStore.PendingCount;
                if (pending == 0)
                    continue;
                await _fileDescriptorStore.FlushAsync(ct);
                Log.Debug("descriptorFlushLoop: persisted {Count} descriptors", pending);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "descriptorFlushLoop: periodic descriptor flush failed — will retry");
            }
        }
    }

    /// <summary>
    /// RunContinuationsAsynchronously keeps a worker's TrySetResult from running the caller's
    /// continuation inline on the worker thread. The token guards only the Add call. Once a job is
    /// queued, the awaited task ends only when a worker completes, fails or cancels it.
    /// </summary>
    public async Task<ReadWriteTaskResult> ExecuteTaskAsync(ReadWriteTask task, CancellationToken cancellationToken = default)
    {
        var tcs = new TaskCompletionSource<ReadWriteTaskResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        _taskQueue.Add((task, tcs), cancellationToken);
        return await tcs.Task;
    }

    /// <summary>
    /// Each pass snapshots the drive list, runs one worker per drive and awaits them all. A drive
    /// added mid-pass gets no worker until every current worker has returned, which happens when
    /// TakeAsync yields null or the token is cancelled.
    /// </summary>
    private async Task readWriteLoop()
    {
        var ct = _cts.Token;
        while (!ct.IsCancellationRequested)
        {
            DriveSlot[] drives;
            lock (_drives)
                drives = _drives.ToArray();

            if (drives.Length == 0)
            {
                // Wait for a drive to be added rather than spinning.
                ct.WaitHandle.WaitOne(1000);
                continue;
            }

            await Task.WhenAll(drives.Select(d => driveWorkerAsync(d, ct)));

            // Brief idle-wait so freshly-added drives pick up on the next
            // iteration.
            ct.WaitHandle.WaitOne(200);
        }
    }

    private async Task driveWorkerAsync(DriveSlot drive, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            // A null result ends this worker, letting the outer loop rebuild the drive set.
            QueuedTask? queued = await _taskQueue.TakeAsync(drive, cancellationToken);
            if (queued is null)
                return;

            // Captured before the job runs, because the job may load a different tape. Finished
            // and the health check are given the tape that was loaded beforehand.
            uint? tapeBefore = drive.Tape?.Id;
            try
            {
                var result = await processFileActionAsync(drive, queued.Task, queued.Tcs, cancellationToken);
                _taskQueue.Finished(drive, TapeWorkQueue.EOutcome.Completed, tapeBefore);
                queued.Tcs.TrySetResult(result);
            }
            catch (TapeSwitchingException)
            {
                // The completion source stays pending, so the caller keeps waiting while the job
                // goes back on the queue. The 250 ms pause stops a drive that cannot switch from
                // spinning on the same job; if cancellation arrives during the pause, the worker
                // exits with the job still queued.
                _taskQueue.Requeue(drive, queued);
                Log.Debug("Requeued {Action} task for tape {TapeId} from drive {DriveId} (requeue #{Count})",
                    queued.Task.Action, queued.Task.TapeId, drive.Id, queued.Requeues);
                try { await Task.Delay(250, cancellationToken); }
                catch (OperationCanceledException) { break; }
            }
            catch (OperationCanceledException oceEx)
            {
                Log.Debug("Task cancelled (token={Token})", oceEx.CancellationToken);
                queued.Tcs.TrySetCanceled(oceEx.CancellationToken);
                _taskQueue.Finished(drive, TapeWorkQueue.EOutcome.Cancelled, tapeBefore);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Task processing failed");
                queued.Tcs.TrySetException(ex);
                _taskQueue.Finished(drive, TapeWorkQueue.EOutcome.Failed, tapeBefore);
                // Failures also go to the health monitor under the job's tape label, with the
                // action, path and base error message.
                _health.RecordError("task", tapeLabel(queued.Task.TapeId), drive.Id,
                    $"{queued.Task.Action} {queued.Task.Path}: {ex.GetBaseException().Message}");
            }

            // Runs after completed, cancelled, failed and requeued jobs alike, always with the
            // tape id from before the job.
            checkHealthAfterLoad(drive, tapeBefore);
        }
    }

    // -- Local-only worker (/locks + cache operations) -----------------------
    private async Task localWorkerLoop()
    {
        // Runs jobs that need no drive, passing null as the drive. Jobs run one at a time in the
        // order ReadLocalAsync returns them, and each outcome is reported through LocalFinished
        // rather than the per-drive Finished.
        var ct = _cts.Token;
        while (!ct.IsCancellationRequested)
        {
            QueuedTask queued;
            try { queued = await _taskQueue.ReadLocalAsync(ct); }
            catch (OperationCanceledException) { break; }
            try
            {
                var result = await processFileActionAsync(null, queued.Task, queued.Tcs, ct);
                queued.Tcs.TrySetResult(result);
                _taskQueue.LocalFinished(TapeWorkQueue.EOutcome.Completed);
            }
            catch (OperationCanceledException oce)
            {
                queued.Tcs.TrySetCanceled(oce.CancellationToken);
                _taskQueue.LocalFinished(TapeWorkQueue.EOutcome.Cancelled);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Local task processing failed");
                queued.Tcs.TrySetException(ex);
                _taskQueue.LocalFinished(TapeWorkQueue.EOutcome.Failed);
            }
        }
    }

    public TapeWorkQueue.Snapshot GetSchedulerSnapshot() => _taskQueue.GetSnapshot();

    public IReadOnlyDictionary<uint, string> GetTapeLabels()
    {
        // A tape whose Slot is null maps to an empty label.
        lock (_tapes)
            return _tapes.ToDictionary(kv => kv.Key, kv => kv.Value.Slot?.Label ?? "");
    }

    /// <summary>
    /// Deletes one file from the tape whose id is task.TapeId, throwing if _tapes has no such tape.
    /// The cache is invalidated before the tape is loaded. The snapshot taken then is handed to
    /// both the load and the later cache update, so the update works from the state seen before the
    /// change.
    /// </summary>
    private async ValueTask deleteFileFromTapeAsync(DriveSlot drive, ReadWriteTask task, TaskCompletionSource<ReadWriteTaskResult> tcs, ReadWriteTaskResult result, CancellationToken cancellationToken)
    {
        TapeInventoryInfo tape;
        lock (_tapes)
        {
            tape = _tapes.Values.FirstOrDefault(t => t.Id == task.TapeId)
                   ?? throw new Exception(">" + task.TapeId + "< Tape not found");
        }

        var preDeleteSnapshot = invalidateCacheBeforeMutation(tape);
        ValueTask loadTask = loadTapeForMutationAsync(drive, tape, preDeleteSnapshot, cancellationToken);
        await loadTask;

        string basename = Path.GetFileName(task.Path);
        try
        {
            await drive.DeleteAsync(task.Path, cancellationToken);
        }
        catch (IOException ex) when (ex.Message.Contains("Read-only file system", StringComparison.OrdinalIgnoreCase)
                                     || ex.Message.Contains("read-only", StringComparison.OrdinalIgnoreCase))
        {
            // When the tape cannot be written, the file stays on tape and a tombstone for its
            // basename and tape label stands in for the delete. A failed tombstone write is only
            // logged, and the cache is still updated. The result then reports
            // IsReadOnlyTapeFailure without setting Success. Any other delete error propagates
            // with no cache update.
            Log.Warn(ex, "deleteFileFromTapeAsync: physical delete of {Path} failed — tape {TapeId} is permanently read-only; orphaning physical file",
                task.Path, tape.Id);
            try
            {
                _tombstones.Add(basename, tape.Slot?.Label ?? "");
            }
            catch (Exception tombstoneEx)
            {
                Log.Error(tombstoneEx, "deleteFileFromTapeAsync: failed to persist tombstone for {Basename} on tape {Label} — the file may reappear after the next full scan",
                    basename, tape.Slot?.Label);
            }
            updateCacheAfterDelete(tape, basename, preDeleteSnapshot);
            result.IsReadOnlyTapeFailure = true;
            return;
        }

        updateCacheAfterDelete(tape, basename, preDeleteSnapshot);
        result.Success = true;
    }

    /// <summary>
    /// Picks a tape with room for the stream plus 4,096 bytes; a 1,000,000-byte stream reserves
    /// 1,004,096. The tape currently in the drive is passed to the selector. If no tape qualifies,
    /// the job fails with "No free space on tapes".
    /// </summary>
    private async ValueTask writeFileToTapeAsync(DriveSlot drive, ReadWriteTask task, TaskCompletionSource<ReadWriteTaskResult> tcs, ReadWriteTaskResult result, CancellationToken cancellationToken)
    {
        ulong reservedSize = (ulong)(task.DataStream.Length + 4096L);
        (string path, FileDescriptor fileDescriptor) written;
        string fileName;

        TapeInventoryInfo tape;
        lock (_tapes)
        {
            tape = TapeSelector.SelectWriteTarget(_tapes.Values, drive.Tape, reservedSize)
                   ?? throw new Exception("No free space on tapes");
        }

        var preWriteSnapshot = invalidateCacheBeforeMutation(tape);

        ValueTask loadTask = loadTapeForMutationAsync(drive, tape, preWriteSnapshot, cancellationToken);
        await loadTask;

        // Rewinds on every attempt, because a requeued job reuses the same stream that an earlier
        // try may have consumed.
        task.DataStream.Seek(0, SeekOrigin.Begin);
        ValueTask<(string path, FileDescriptor fileDescriptor)> writeTask;
        try
        {
            writeTask = drive.WriteAsync(task.Path, task.DataStream, task.IsPartialFileDescriptor, cancellationToken, task.TotalFileSize, task.RelocatedDescriptor);
            written = await writeTask;
        }
        catch (OperationCanceledException)
        {
            throw; // Don't bother the device with this.
        }
        catch (ContentHashMismatchException)
        {
            // Integrity mismatch is never a retryable I/O error.
            throw;
        }
        catch (Exception ex)
        {
            // The count lives on the task, so it survives requeues. The first failure makes it 1
            // and the second makes it 2; both are below 3, so each throws TapeSwitchingException
            // and the worker requeues the job. The third failure makes it 3, and the original
            // error is rethrown to the caller. Cancellation and hash mismatches never touch the
            // count.
            task.WriteRetryCount++;
            if (task.WriteRetryCount < 3)
            {
                Log.Warn(ex, "writeFileToTapeAsync: write failed on tape {TapeId} ({Label}) — retry {Retry}/{Max}",
                    tape.Id, tape.Slot?.Label, task.WriteRetryCount, 3);
                throw new TapeSwitchingException();
            }
            Log.Error(ex, "writeFileToTapeAsync: write failed on tape {TapeId} ({Label}) — all {Max} retries exhausted",
                tape.Id, tape.Slot?.Label, 3);
            throw;
        }

        fileName = Path.GetFileName(written.path);
        result.Success = true;
        result.TapeId = tape.Id;
        result.Path = fileName;

        // The descriptor is marked verified and passed to captureStartPositionAfterWrite before
        // UpdateEntry stores it. The cache update comes last, after the metadata and content
        // captures keyed by the same file name and hash.
        written.fileDescriptor.TapeVerified = true;
        captureStartPositionAfterWrite(written.path, written.fileDescriptor);
        _fileDescriptorStore.UpdateEntry(fileName, written.fileDescriptor);
        captureStorageMetadata(task, fileName);
        captureMetadataContent(task, fileName, written.fileDescriptor.Sha256);
        captureDataContent(task, fileName, written.fileDescriptor.Sha256);
        updateCacheAfterWrite(tape, fileName, preWriteSnapshot);

        // A tree node is made only for fresh writes under virtual_tape_directory/; relocated
        // copies skip this. createFileNode runs under _treeLock, a node id of 0 is never mapped,
        // and TryAdd leaves any existing mapping for that node unchanged.
        if (task.RelocatedDescriptor == null && task.Path.StartsWith("virtual_tape_directory/", StringComparison.Ordinal))
        {
            lock (_treeLock)
            {
                ulong node = createFileNode(task.Path, tape.Id, out int _, (long)written.fileDescriptor.Size, 0L, 0L, 0L, false, true);
                if (node != 0)
                    _nodeToPath.TryAdd(node, fileName);
            }
        }
    }

    /// <summary>
    /// A failed load is reported by LoadTapeAsync returning false, which becomes
    /// TapeSwitchingException and a requeue. This path keeps no retry count. The stream is rewound
    /// so the data is written into it from its start.
    /// </summary>
    private async ValueTask readFileFromTapeAsync(DriveSlot drive, ReadWriteTask task, TaskCompletionSource<ReadWriteTaskResult> tcs, ReadWriteTaskResult result, CancellationToken cancellationToken)
    {
        TapeInventoryInfo tape;
        lock (_tapes)
        {
            tape = _tapes.Values.FirstOrDefault(t => t.Id == task.TapeId)
                   ?? throw new Exception(">" + task.TapeId + "< Tape not found");
        }

        if (await drive.LoadTapeAsync(_controller, tape, cancellationToken) is false)
            throw new TapeSwitchingException();

        task.DataStream.Seek(0, SeekOrigin.Begin);
        await drive.ReadAsync(task.Path, task.DataStream, cancellationToken);

        result.Success = true;
    }

    /// <summary>
    /// Draws each character on its own from a 36-symbol alphabet using
    /// RandomNumberGenerator.GetInt32, which is uniform over its range. A length of 8 gives 36^8,
    /// about 2.8 × 10^12, possible strings. A length of 0 yields an empty string, and a negative
    /// length makes string.Create throw.
    /// </summary>
    public static string GenerateRandomString(int length)
    {
        const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        return string.Create(length, chars, (span, alphabet) =>
        {
            for (int i = 0; i < span.Length; i++)
                span[i] = alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)];
        });
    }

    /// <summary>
    /// Cancels both loop tokens but waits only for the flush loop, up to 30 seconds; the drive and
    /// local loops are not awaited. Each store is disposed in its own try, so a failure in one
    /// still lets the next close. The tree is disposed last, with no guard.
    /// </summary>
    public void Dispose()
    {
        _cts.Cancel();
        _flushCts.Cancel();
        // Wait throws AggregateException if the loop faulted; the error is logged and shutdown
        // goes on.
        try { _descriptorFlushTask.Wait(System.TimeSpan.FromSeconds(30)); }
        catch (System.Exception ex)
        {
            Log.Warn(ex, "Error stopping descriptor flush loop");
        }

        try { _fileDescriptorStore.Dispose(); }
        catch (System.Exception ex)
        {
            Log.Error(ex, "Error disposing file descriptor store");
        }

        try { _inventoryCache.Dispose(); }
        catch (System.Exception ex)
        {
            Log.Error(ex, "Error disposing inventory cache store");
        }

        _fileSystemTree.Dispose();
    }
}
