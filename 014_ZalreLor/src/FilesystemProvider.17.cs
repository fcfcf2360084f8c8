/*
 * Builds the in-memory tape and file index at startup and answers read-only queries over it.
 * StartAsync checks the cache and staging disks, initialises the library controller and starts the
 * FUSE server. It then queues every usable tape and has one worker per drive load each tape,
 * register its .idx descriptors in the shared index and cache its inventory. The three stores are
 * loaded only after every worker has finished. GetTapeSpaceReport and BuildCopyRestorePlan later
 * read the state the scan filled: the _tapes table, whose ids the scan assigns, the _files index,
 * and the inventory, catalog and copy caches. processWriteReadTask records a failed task and marks
 * its tape read-only.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Tmds.Fuse;
using NLog;
using System.Threading.Tasks;
using System.Text.Json;
using ZalreLor.Library;
using ZalreLor.Infrastructure;
using ZalreLor.Descriptor;
using System.IO;
using ZalreLor.Cache;
using ZalreLor.Copies;
using ZalreLor.Reclamation;

namespace ZalreLor
{
    public partial class FilesystemProvider : IFilesystemProvider, IFuseFileSystem, IDisposable
    {
        /// <summary>Tape-space overview for the web GUI — live bytes come from the in-memory
        /// <c>_files</c> index, so this is instant (no spindle time) even for tapes in slots.</summary>
        public List<TapeSpaceInfo> GetTapeSpaceReport()
        {
            // Live bytes per tape, from the in-memory index.
            // Item1 = live bytes, Item2 = number of live files on that tape.
            var live = new Dictionary<uint, (long bytes, long count)>();
            // One pass over the whole index sums the size and count of files per tape id; a tape
            // with no live files gets no entry here.
            foreach (var kv in _files)
            {
                var f = kv.Value;
                // GetValueOrDefault yields (0, 0) for the first file of a tape, so the sum starts
                // from zero.
                var curr = live.GetValueOrDefault(f.TapeId);
                live[f.TapeId] = (curr.bytes + f.FileSizeBytes, curr.count + 1);
            }

            // Deleted-but-still-on-tape counts, keyed by tape label with ordinal comparison. A
            // tape with no cached inventory reports 0 through the GetValueOrDefault below.
            var tombstones = _inventoryCache.Snapshot().ToDictionary(
                kv => kv.Key, kv => kv.Value.Count, StringComparer.Ordinal);

            // Tapes are listed in id order, which is the order the scan registered them, not their
            // slot order.
            return _tapes.Values.OrderBy(t => t.Id).Select(t =>
            {
                string label = t.Slot?.Label ?? "";

                // A tape that holds no live file reports zero live bytes and zero files instead of
                // being left out.
                if (!live.TryGetValue(t.Id, out var liveSlot))
                {
                    liveSlot = (0, 0);
                }

                long   liveV    = liveSlot.bytes;
                long   liveCount = liveSlot.count;

                // Used space is null when no capacity is known or when free space exceeds total,
                // so the unsigned subtraction can never wrap.
                ulong?  used      = (t.TotalSpace > 0 && t.TotalSpace >= t.FreeSpace) ? t.TotalSpace - t.FreeSpace : null;
                
                // Reclaimable space is used minus live, clamped at zero because live can exceed
                // used. Used is capped at long.MaxValue before the cast. Example: total 1000, free
                // 400, live 450 gives used 600 and reclaim 150.
                long?   reclaim   = used is null
                                    ? null
                                    : Math.Max(0L, (long)Math.Min(used.Value, long.MaxValue) - liveV);
                
                // Dead fraction is reclaim divided by used, so 150 / 600 = 0.25. It stays null
                // when used is unknown or zero.
                double? deadFrac  = (used is { } u && u > 0 && reclaim is { } r) ? (double)r / u : null;
                // A tape is offered for reclaim when it is not already draining, has dead bytes,
                // and is either at least half dead or read-only. A null deadFrac compares false
                // against 0.5. At 0.25 a writable tape is therefore not offered, while a read-only
                // one is.
                bool    canReclaim = !t.IsDraining && reclaim is > 0
                                  && (deadFrac >= 0.5 || t.IsReadOnly);
                bool    offline   = t.IsOffline;
                // Staging is allowed only for tapes that are present in the library and not
                // already draining.
                bool    canStage  = !t.IsOffline && !t.IsDraining;
                // Offline and draining take priority over the dead-space text. The percentage is
                // rounded, so a fraction of 0.625 reads as 62 or 63 according to Math.Round's
                // default rounding.
                string  reason    = t.IsOffline
                                  ? "offline — insert it into the library and reload to reclaim it"
                                  : t.IsDraining
                                  ? "already being reclaimed"
                                  : (canReclaim && deadFrac is { } df)
                                    ? $"{Math.Round(df * 100)}% of the used space is dead"
                                    : (canReclaim ? "read-only with dead space" : null);

                // The reclamation status is null when no reclamation state exists for the label.
                return new TapeSpaceInfo(
                    label,
                    t.Id,
                    t.IsReadOnly,
                    t.IsDraining,
                    t.TotalSpace,
                    t.FreeSpace,
                    used,
                    liveV,
                    liveCount,
                    reclaim,
                    deadFrac,
                    tombstones.GetValueOrDefault(label),
                    _reclamationState.Get(label)?.Status.ToString(),
                    canReclaim,
                    offline,
                    canStage,
                    reason);
            }).ToList();
        }

        /// <summary>
        /// Builder for the copy-restore plan: resolves every retained per-file entry of the copy
        /// to its stored bytes (per-unit records joined to storage metadata), groups them by tape,
        /// and reports per-tape counts plus the tapes' online state from the library summary.
        /// </summary>
        public List<RestoreTapeDemand> BuildCopyRestorePlan(string copyId)
        {
            // The catalog snapshot maps a catalog file to its source-file record, which is then
            // turned into a content key to look up storage metadata.
            var bySource = _catalog.Snapshot();
            // Tapes without a slot map to an empty label here; labelOf below replaces that empty
            // label with the id.
            IReadOnlyDictionary<uint, string> labels = _tapes.Values.ToDictionary(t => t.Id, t => t.Slot?.Label ?? "");
            // Per-tape aggregate: distinct basenames, the number of contributing entries, and the
            // total bytes.
            var plan = new Dictionary<string, (HashSet<string> files, int entries, long bytes)>(StringComparer.Ordinal);

            // Copy ids are matched case-insensitively, whereas tape labels everywhere else in this
            // method use ordinal comparison.
            bool isRequestedCopy(CopyEntry c) => string.Equals(c.Id, copyId, StringComparison.OrdinalIgnoreCase);

            // Yields null when the catalog has no record for the file or the storage metadata has
            // no entry for its content key.
            StorageMetadataEntry? resolve(CatalogFile file) =>
                bySource.TryGetValue(file, out var sf) ? _storageMetadata.Get(contentKey(sf)) : null;

            // An unknown tape id or an empty label becomes "#<id>", so entries from unlabeled
            // tapes still group per tape.
            string labelOf(uint tapeId) =>
                labels.TryGetValue(tapeId, out var tapeLabel) && tapeLabel.Length > 0 ? tapeLabel : $"#{tapeId}";

            // The tuple is a value copy, so the updated aggregate must be written back into the
            // dictionary. The HashSet deduplicates basenames, which makes files ≤ entries.
            // Negative byte counts are clamped to 0.
            void add(string label, string file, long bytes)
            {
                if (!plan.TryGetValue(label, out var agg))
                {
                    agg = (new HashSet<string>(StringComparer.Ordinal), 0, 0L);
                }
                agg.files.Add(file);
                plan[label] = (agg.files, agg.entries + 1, agg.bytes + Math.Max(0L, bytes));
            }

            // Entries of other copies, entries without a source catalog, and entries whose stored
            // bytes cannot be resolved are all skipped silently. They simply do not appear in the
            // plan.
            foreach (var e in _copies.Snapshot())
            {
                if (!isRequestedCopy(e.Value)) continue;
                var source = e.Value.SourceCatalog;
                if (string.IsNullOrEmpty(source)) continue;
                var sm = resolve(new CatalogFile(source, e.Value.RelativeFile));
                if (sm is null) continue;
                add(labelOf(sm.TapeId), sm.FileBasename, sm.BytesOccupied);
            }

            // Offline labels come from the library summary, and a null label counts as "". A
            // "#<id>" key matches only if the summary reports that exact string.
            var offline = new HashSet<string>(StringComparer.Ordinal);
            foreach (var s in _controller.GetStorageSummary(excludeMappedDrives: false).OfflineTapes)
                offline.Add(s.Label ?? "");

            // Results are sorted by label with ordinal comparison, giving a stable order for the
            // caller.
            return plan
                .Select(kv => new RestoreTapeDemand(kv.Key, offline.Contains(kv.Key),
                    kv.Value.files.Count, kv.Value.entries, kv.Value.bytes))
                .OrderBy(t => t.TapeLabel, StringComparer.Ordinal)
                .ToList();
        }

        public async Task StartAsync(CancellationToken token)
        {
            Console.WriteLine($"Eldalin Writable Tape filesystem service is starting.");

            // Disposal is tied to process exit, so the mount is torn down even when StartAsync
            // never returns normally.
            AppDomain.CurrentDomain.ProcessExit += (_, _) => Dispose();
            // Both directories must each have the configured free space. The first failure records
            // a critical health issue and is rethrown, so startup stops before the library is
            // touched.
            try
            {
                double requiredMb = _settings.RequiredTempSpaceMb;

                DiskSpaceChecker.EnsureFreeSpace(
                    _settings.IdxCacheDir,
                    $"{ServiceName}:{nameof(_settings.IdxCacheDir)}",
                    requiredMb);
                DiskSpaceChecker.EnsureFreeSpace(
                    _settings.StagingDir,
                    $"{ServiceName}:{nameof(_settings.StagingDir)}",
                    requiredMb);
            }
            catch (Exception ex)
            {
                // Publish a CRITICAL issue (these warnings matter) before aborting startup.
                _health.RecordCritical("startup-diskspace", ex.Message);
                throw;
            }

            // The controller must be initialised before slots, drives or usable tapes are queried
            // below.
            _ = await _controller.InitializeAsync(token);

            // The plugin is online: mark degraded until the initial scan either confirms the
            // library is ready (Healthy) or hits a critical problem (which wins over this).
            _health.MarkOnline();
            // From here the provider is online but degraded until SetHealthyIfNoProblems at the
            // end, or until an earlier return leaves it degraded or warned.
            _health.SetDegraded("initial-scan", "scanning the tape library");
            this.StartupProgress.Begin();

            var allSlots = _controller.GetLibraryPublic().TapeSlots;

            // The listener is disposed when StartAsync returns, including the early returns below.
            using var listener = new FilesystemEventListener(_mountpoint);
            var fuseListener = _fuseMount.StartServer(listener, throwOnUnmount: false);
            Log.Info($"Fuse listener started at {_mountpoint}.");

            // This check runs after the FUSE server has been started, so a throw here leaves the
            // mount already started.
            if (_miscCache is null)
            {
                throw new InvalidOperationException($"{nameof(_miscCache)} is not initialised!");
            }
            
            Log.Info($"StartAsync: checking if new and updated files are in the metadata cache ...");
            _miscCache.ResortFilesByCreationDate();

            // With no slots, startup ends with only a warning recorded and nothing scanned.
            if (!allSlots.Any())
            {
                Log.Warn($"StartAsync: tape library returned 0 slots - no metadata found");
                _health.RecordWarning("initial-scan", "tape library returned 0 slots: no metadata loaded");
                return;
            }

            // Zero or negative drive counts end startup in a degraded state without scanning.
            int driveCount = _controller.GetDriveCount();
            if (driveCount <= 0)
            {
                // Treated as a DEGRADED state (not critical): this is also the null-infrastructure
                // case (unit tests / no-tape deployments) — the plugin stays Degraded until reload.
                Log.Warn($"StartAsync: tape library has no drives — skipping tape scanning (no metadata is loaded)");
                _health.SetDegraded("initial-scan", "tape library has no drives — no metadata loaded");
                this.StartupProgress.SetMessage("no usable drives — no metadata loaded");
                return;
            }

            // Only schedule tapes that can actually supply their configured capacity —
            // parking a drive on a half-dead or full tape just to fail the scan wastes a
            // whole load/unload cycle per tape.
            var usableTapes = _controller.GetUsableSlots().ToList();
            // Slots that are not usable are counted only for the log; they never enter the scan
            // queue.
            int excluded = allSlots.Count - usableTapes.Count;
            if (excluded > 0)
            {
                Log.Warn($"StartAsync: skipping {excluded} of {allSlots.Count} tape slot(s) — unreadable or still-disabled tapes are excluded from scanning");
            }

            // Tape ids are reassigned from 0 on every scan, so ids recorded in _files only stay
            // valid alongside this table.
            _tapes.Clear();
            // tapeIdx is captured by every worker and incremented only under the _tapes lock.
            // skippedTapes is shared too and is updated with Interlocked.
            int tapeIdx = 0;
            int skippedTapes = 0;

            // Worker body for one tape: mount → read descriptors → optional unmount → cache.
            // Extracted so the drive-pool loop (single mapped drive) and the parallel arm run
            // the exact same per-tape flow; only the outer loop that pops tapes off the queue
            // changes between the arms (guarded by the "multidrive" capability — see below).
            async Task ProcessScanTapeAsync(DriveSlot drive, LibrarySlot tape, CancellationToken token)
            {
                // Loading may throw before the drive holds a tape. The finally in the worker loop
                // relies on drive.IsEmpty to tell this case apart.
                var scan = await _controller.LoadDriveForScanAsync(drive, tape, ReadOnlyScan, token);
                var path = scan.MountPath;
                var (driveReady, freeSpace, totalSpace, usedSpace, tapeAtCapacity) = scanFilesystemInfo(scan);
                if (tapeAtCapacity)
                {
                    // Read-only is the key signal: the tape acts as if full whether or not
                    // free space was reported, so it's never offered to WriteManager.
                    Log.Warn(
                        "Tape {Label} mounted read-only at {Path} (full / write-protected) — will not be selected for writes",
                        tape.Label, path);
                }
                // The id is taken and the tape registered under one lock, so concurrent workers
                // get unique, consecutive ids. The scan order decides which tape gets which id.
                uint tid;

                lock (_tapes)
                {
                    tid = (uint)(tapeIdx++);
                    _tapes.TryAdd(
                        tid,
                        new TapeInventoryInfo(tid, tape)
                        {
                            FreeSpace = freeSpace,
                            TotalSpace = totalSpace,
                            IsReadOnly = tapeAtCapacity
                        }
                    );
                }

                _health.CheckAfterLoad(tape, path);

                // basenames collects every descriptor registered for this tape, whether from the
                // store or from tape; it feeds position recording and the inventory cache.
                // Tombstoned files are only counted.
                var basenames = new List<string>();
                int tombstoned = 0;

                var dirInfo = new DirectoryInfo(path);
                StartupProgress.SetStep(drive.Id, "listing .idx files");

                // Pass 1: every .idx on tape whose descriptor needs reading (missing from the
                // store, or stored unverified), ordered so remote drives read near-track-by-track
                // (the sweep) and local drives get most-recently-written first. See TapeReadOrder.
                // Descriptor-store hits are restored inline — they cost no tape I/O at all.
                var unread = new List<string>();
                // Tombstoned stems are skipped before the descriptor lookup. Verified store
                // entries are registered straight away. Missing or unverified entries are deferred
                // so they can be read in the optimised order.
                foreach (var file in dirInfo.EnumerateFiles("*.idx"))
                {
                    var basename = Path.GetFileNameWithoutExtension(file.Name);

                    if (_tombstones.Contains(basename))
                    {
                        tombstoned++;
                        continue;
                    }

                    var cachedDesc = _fileDescriptorStore.GetEntry(basename);
                    if (cachedDesc is not null && cachedDesc.TapeVerified)
                    {
                        registerDescriptorOnStartup(cachedDesc, basename, tid);
                        basenames.Add(basename);
                        continue;
                    }

                    unread.Add(file.FullName);
                }

                if (unread.Count > 0)
                {
                    var clock = System.Diagnostics.Stopwatch.StartNew();

                    // The ordering function reads extended attributes through LtfsXattr.TryGet and
                    // also reports which method it used, for the log.
                    var (ordered, method) = TapeReadOrder.Order(
                        unread,
                        LtfsXattr.TryGet);

                    Log.Info("StartAsync[scan]: tape {Label} — reading {Count} .idx files missing from / unverified in the descriptor store, ordered by {Method}",
                        tape.Label, ordered.Count, method);

                    // Show "X of Y" progress while reading, logging the rate periodically — see
                    // IdxProgressLogInterval for the remote-drive rationale.
                    StartupProgress.SetStep(drive.Id, "reading .idx files from tape");
                    // Progress starts at 0 of the total and advances before each file, so the
                    // count includes the file being read.
                    StartupProgress.SetIdxProgress(drive.Id, 0, ordered.Count);
                    int readCount = 0;
                    var lastLoggedAt = clock.Elapsed;

                    foreach (var idxPath in ordered)
                    {
                        readCount++;
                        StartupProgress.SetIdxProgress(drive.Id, readCount, ordered.Count);

                        // Logging is throttled by elapsed time; the rate is the cumulative files
                        // per second since this tape's read began.
                        if (clock.Elapsed - lastLoggedAt >= IdxProgressLogInterval)
                        {
                            lastLoggedAt = clock.Elapsed;
                            Log.Info("StartAsync[scan]: tape {Label} (drive {DriveId}) — {Read}/{Total} .idx files read ({Rate:F1}/s)",
                                tape.Label, drive.Id, readCount, ordered.Count,
                                readCount / clock.Elapsed.TotalSeconds);
                        }

                        // Basename is the file *stem* (name minus its still-appended .idx extension).
                        var basename = Path.GetFileNameWithoutExtension(idxPath);

                        FileDescriptor? cachedDesc;
                        // The stream is closed before the store is updated. A malformed file
                        // throws, and the worker loop then skips the whole tape.
                        await using (var stream = File.OpenRead(idxPath))
                        {
                            cachedDesc = await JsonSerializer.DeserializeAsync<FileDescriptor>(stream, cancellationToken: token);
                        }

                        // A file whose JSON is literally null is ignored and left out of the
                        // tape's basenames.
                        if (cachedDesc is null) continue;

                        // Marking the descriptor verified before storing it lets the next startup
                        // take the inline path in pass 1 without reading tape.
                        cachedDesc.TapeVerified = true;
                        _fileDescriptorStore.UpdateEntry(basename, cachedDesc);

                        registerDescriptorOnStartup(cachedDesc, basename, tid);
                        basenames.Add(basename);
                    }

                    Log.Info("StartAsync[scan]: tape {Label} — read {Count} .idx files in {Elapsed:F0}s",
                        tape.Label, ordered.Count, clock.Elapsed.TotalSeconds);
                }

                StartupProgress.SetStep(drive.Id, "recording positions and caching");
                // Positions are recorded for every registered basename, including those restored
                // from the store.
                recordStartPositionsOnScan(path, basenames, tape.Label);

                // Only labelled tapes are cached. A caching failure is only logged and does not
                // mark the tape as skipped.
                if (!string.IsNullOrEmpty(tape.Label))
                {
                    try
                    {
                        _inventoryCache.Put(new CachedTapeInventory
                        {
                            Label          = tape.Label,
                            SchemaVersion  = 1,
                            ScannedAtUnix  = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                            FreeSpace      = freeSpace,
                            TotalSpace     = totalSpace,
                            IsReadOnly     = tapeAtCapacity,
                            Basenames      = basenames,
                            // Identity learned at this scan (null if the firmware can't show
                            // it) → subscribe this label to changes.
                            VolumeUuid     = knownVolumeUuid(tape.Label)
                        });

                        // Called only after the Put succeeds, so a failed Put leaves the rescan
                        // unannounced.
                        volumeRescanned(tape.Label);

                        Log.Info("StartAsync[scan]: cached tape {Label} ({Count} files, {Tombstoned} deleted files still on tape)", 
                            tape.Label, basenames.Count, tombstoned);
                    }
                    catch (Exception ex)
                    {
                        Log.Warn(ex, "StartAsync[scan]: failed to cache inventory for {Label}", tape.Label);
                    }
                }

            }

            // The queue is filled and closed before any worker starts, so TryTake returns false
            // once it is empty instead of waiting for more tapes.
            var blockingTapeCollection = new BlockingCollection<LibrarySlot>();

            // Per-tape isolation: a tape whose ltfs-mount/.idx/drive read fails no longer
            // aborts StartAsync (and with it the whole plugin). The tape is skipped; the
            // drive is still unloaded (in a finally); the scan continues with the remaining
            // tapes and the GUI reports the skip count.
            async ValueTask ProcessScanTapesAsync(DriveSlot drive, CancellationToken token)
            {
                // Each take waits at most one second, and a cancelled token ends the wait.
                while (blockingTapeCollection.TryTake(out var tape, 1000, token))
                {
                    if (token.IsCancellationRequested)
                    {
                        break;
                    }

                    StartupProgress.TapeStarted(drive.Id, tape.Label);
                    bool skipped = false;

                    try
                    {
                        await ProcessScanTapeAsync(drive, tape, token);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException && ex is not DriveMappingException)
                    {
                        skipped = true;
                        Interlocked.Increment(ref skippedTapes);
                        Log.Error(ex,
                            "StartAsync[scan]: skipping tape {Label} (slot {SlotId}) — it will not be available until the problem is fixed and the library is reloaded",
                            tape.Label, tape.Id);
                        _health.RecordError("startup-scan", tape.Label, drive.Id, $"tape skipped: {ex.GetBaseException().Message}");
                    }
                    finally
                    {
                        // The step label is shown only when a tape is actually in the drive.
                        if (!drive.IsEmpty)
                        {
                            StartupProgress.SetStep(drive.Id, "unloading");
                        }

                        // Always put the still-mounted pool drive back in its slot per tape — but only if
                        // ProcessScanTapeAsync got as far as dedicating one: when LoadDriveForScanAsync itself
                        // throws (e.g. "no usable tape drive"), nothing ever loaded a tape, this drive slot is
                        // still empty, and issuing an unload against the empty slot would only produce
                        // cascading errors instead of the genuine (single) error above.
                        if (!drive.IsEmpty)
                        {
                            try
                            {
                                // Unload failures are only logged, so the worker moves on to the
                                // next tape. Cancellation still propagates out of the loop.
                                await _controller.UnloadDriveAsync(drive, token);
                            }
                            catch (Exception ex) when (ex is not OperationCanceledException)
                            {
                                Log.Error(ex, "StartAsync[scan]: failed to unload drive {DriveId} after scanning tape {Label}",
                                    drive.Id, tape.Label);
                            }
                        }
                    }

                    // Each finished or skipped tape updates the counters, and the returned state
                    // is logged.
                    logScanProgress(StartupProgress.TapeFinished(drive.Id, skipped));
                }
            }

            // All usable tapes are queued up front; ids are assigned later, as each tape is
            // loaded.
            foreach (var tape in usableTapes)
            {
                Log.Info($"Preparing to scan the tape [idx: {tape.Id}] {tape.Label} ...");
                blockingTapeCollection.Add(tape);
            }
            
            var clock = System.Diagnostics.Stopwatch.StartNew();
            Log.Info($"StartAsync[scan]: discovery and loading {usableTapes.Count} tapes with {driveCount} drives ...");
            // Closing the queue before the workers start lets the last worker to find it empty end
            // its loop.
            blockingTapeCollection.CompleteAdding();

            // Parallel.ForEachAsync runs ProcessScanTapesAsync once per mapped drive, with at most
            // driveCount workers at a time, and each worker drains the shared queue.
            if (_controller.IsMultiDrive)
            {
                // Parallel scan across the drive pool (>1 mapped drive). The branch itself is
                // guarded by _controller.IsMultiDrive, i.e. the infrastructure "multidrive"
                // capability — never assumed. Each mapped drive was mounted by
                // GoTapeMultiDriveController.InitializeAsync(); here one worker per drive shares
                // the tape queue and runs the same per-tape flow as the single-drive path below.
                Log.Info($"StartAsync[scan]: multi-drive mode — {driveCount} mapped drives scanning {usableTapes.Count} tapes in parallel");

                var poolDrives = _controller.MappedTapeDrives;

                await Parallel.ForEachAsync(poolDrives,
                    new ParallelOptions
                    {
                        MaxDegreeOfParallelism = driveCount,
                        CancellationToken = token
                    },
                    ProcessScanTapesAsync);
            }
            else
            {
                // Legacy single-drive arm: byte-for-byte the pre-pool behaviour (drive id 0).
                var drive = _controller.GetDrives().First();
                // Only the first drive is used, so tapes are scanned one after another.
                await ProcessScanTapesAsync(drive, token);
            }

            // The skip count is final here because every worker has returned.
            if (skippedTapes > 0)
            {
                Log.Error($"StartAsync[scan]: {skippedTapes} of {usableTapes.Count} tapes were skipped (see the errors above) — their files are unavailable until the library is reloaded");
            }

            // Stamp and log the scan summary before the stores are loaded.
            var clockElapsed = clock.Elapsed;
            // Profiling is optional; when it is null only the log line below is written.
            _fuseProfile?.Log($"startup scan of {usableTapes.Count} tapes complete", clockElapsed);
            Log.Info($"StartAsync[scan]: finished discovery scanned {usableTapes.Count} tapes with {driveCount} drives in {clockElapsed.ToString()}.");

            LogAllTapeInventory();

            // The descriptor, index and storage stores are loaded only after every worker has
            // finished; all registration during the scan happened before these loads.
            _fileDescriptorStore.Load();
            _indexStore.Load();
            _storageMetadata.Load();

            // Startup is signalled finished only on this path; the early returns above never reach
            // it.
            this.StartupProgress.SignalFinished();

            // Initial scan done by all means — but mark Healthy only if nothing enabled so far.
            _health.SetHealthyIfNoProblems();
        }

        /// <summary>
        /// Records a task as a health error, labelled with its tape when the tape id is known, and
        /// clears the task's pending-write entry. Errors while recording are logged so the cleanup
        /// still runs. Finally the tape is marked read-only, the same flag the scan sets for full
        /// or write-protected tapes.
        /// </summary>
        public void processWriteReadTask(ReadWriteTask task)
        {
            try
            {
                GatherAndLogFileReadData(task);
                // The label is null when no tape has this id or the tape has no slot.
                var tapeLabel = _tapes.Values.FirstOrDefault(t => t.Id == task.TapeId)?.Slot?.Label;
                _health.RecordError("task-queue", tapeLabel, task.DriveId, task.ErrorMessage ?? $"[{task.Type}] task failed");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "processWriteReadTask: failed to record task error for {FileName}", task.FileName);
            }

            // The pending write is removed even when recording the error failed.
            _miscCache.RemoveFromPendingWrites(task.FileName);

            // An unknown tape id leaves every tape's flags unchanged.
            var ti = FindTapeOrNull(task.TapeId);
            if (ti != null)
            {
                ti.IsReadOnly = true;
            }
        }
    }
}
