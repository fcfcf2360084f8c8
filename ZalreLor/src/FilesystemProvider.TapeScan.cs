/*
 * Builds the in-memory tape and file index at startup and answers read-only queries over it.
 * scanTapesAsync is StartAsync's full scan: it queues every tape that needs it and has one worker
 * per drive load each tape, register its .idx descriptors in the shared index and cache its
 * inventory. GetTapeSpaceReport later reads the state the scan filled: the _tapes table, whose
 * ids the scan assigns, the live files in the tree, and the tombstone and reclamation stores.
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
using System.IO;
using ZalreLor.Cache;
using ZalreLor.Copies;
using ZalreLor.Reclamation;

namespace ZalreLor
{
    public partial class FilesystemProvider : IFilesystemProvider, IFuseFileSystem, IDisposable
    {
        /// <summary>Tape-space overview for the web GUI — live bytes come from the in-memory
        /// tree, so this is instant (no spindle time) even for tapes in slots.</summary>
        public List<TapeSpaceInfo> GetTapeSpaceReport()
        {
            // Live bytes per tape, from the in-memory index.
            // Item1 = live bytes, Item2 = number of live files on that tape.
            var live = new Dictionary<uint, (long bytes, long count)>();
            // One pass over the whole index sums the size and count of files per tape id; a tape
            // with no live files gets no entry here.
            foreach (var f in collectLiveFiles(null))
            {
                // GetValueOrDefault yields (0, 0) for the first file of a tape, so the sum starts
                // from zero.
                var curr = live.GetValueOrDefault(f.TapeId);
                live[f.TapeId] = (curr.bytes + f.Bytes, curr.count + 1);
            }

            // Deleted-but-still-on-tape counts, keyed by tape label with ordinal comparison. A
            // tape with no tombstones reports 0 through the GetValueOrDefault below.
            var tombstones = _tombstones.Snapshot().GroupBy(t => t.Label, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);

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

                long   liveBytes    = liveSlot.bytes;
                long   liveCount = liveSlot.count;

                // Used space is null when no capacity is known or when free space exceeds total,
                // so the unsigned subtraction can never wrap.
                ulong?  used      = (t.TotalSpace > 0 && t.TotalSpace >= t.FreeSpace) ? t.TotalSpace - t.FreeSpace : null;
                
                // Reclaimable space is used minus live, clamped at zero because live can exceed
                // used. Used is capped at long.MaxValue before the cast. Example: total 1000, free
                // 400, live 450 gives used 600 and reclaim 150.
                long?   reclaim   = used is null
                                    ? null
                                    : Math.Max(0L, (long)Math.Min(used.Value, long.MaxValue) - liveBytes);
                
                // Dead fraction is reclaim divided by used, so 150 / 600 = 0.25. It stays null
                // when used is unknown or zero.
                double? deadRatio  = (used is { } u && u > 0 && reclaim is { } r) ? (double)r / u : null;
                // A tape is offered for reclaim when it is not already draining, has dead bytes,
                // and is either at least half dead or read-only. A null deadRatio compares false
                // against 0.5. At 0.25 a writable tape is therefore not offered, while a read-only
                // one is.
                bool    canReclaim = !t.IsDraining && reclaim is > 0
                                  && (deadRatio >= 0.5 || t.IsReadOnly);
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
                                  : (canReclaim && deadRatio is { } ratio)
                                    ? $"{Math.Round(ratio * 100)}% of the used space is dead"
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
                    liveCount,
                    liveBytes,
                    reclaim,
                    deadRatio,
                    tombstones.GetValueOrDefault(label),
                    _reclamationState.Get(label)?.Status.ToString(),
                    canReclaim,
                    t.IsOffline,
                    canStage,
                    reason);
            }).ToList();
        }

        /// <summary>
        /// Phase 2 of StartAsync: one worker per drive loads each queued tape read-only where
        /// possible, registers its .idx descriptors in the shared index and caches its inventory.
        /// Ids come from <paramref name="nextTapeId"/>, which StartAsync shares with phase 1.
        /// Returns the number of skipped tapes.
        /// </summary>
        private async Task<int> scanTapesAsync(IReadOnlyList<DriveSlot> drives, IReadOnlyList<LibrarySlot> usableTapes,
            Func<uint> nextTapeId, CancellationToken token)
        {
            int driveCount = drives.Count;
            // skippedTapes is shared by the workers and is updated with Interlocked.
            int skippedTapes = 0;

            // Worker body for one tape: mount → read descriptors → optional unmount → cache.
            // Every drive's worker below runs it for the tapes it takes off the shared queue.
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
                uint tapeId;

                lock (_tapes)
                {
                    tapeId = nextTapeId();
                    _tapes.TryAdd(
                        tapeId,
                        new TapeInventoryInfo(tapeId, tape)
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
                        registerDescriptorOnStartup(cachedDesc, basename, tapeId);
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

                        registerDescriptorOnStartup(cachedDesc, basename, tapeId);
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

            // Parallel.ForEachAsync runs ProcessScanTapesAsync once per drive, with at most
            // driveCount workers at a time, and each worker drains the shared queue.
            await Parallel.ForEachAsync(drives,
                new ParallelOptions
                {
                    MaxDegreeOfParallelism = driveCount,
                    CancellationToken = token
                },
                ProcessScanTapesAsync);

            // The skip count is final here because every worker has returned.
            if (skippedTapes > 0)
            {
                Log.Error($"StartAsync[scan]: {skippedTapes} of {usableTapes.Count} tapes were skipped (see the errors above) — their files are unavailable until the library is reloaded");
            }

            Log.Info($"StartAsync[scan]: finished discovery scanned {usableTapes.Count} tapes with {driveCount} drives in {clock.Elapsed}.");
            return skippedTapes;
        }
    }
}
