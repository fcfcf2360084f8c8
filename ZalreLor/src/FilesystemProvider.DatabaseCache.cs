/*
 * Fills and serves a disk cache of database files that live on tape, and checks each cartridge's
 * identity when it is mounted. A backfill pass plans the databases missing from the cache and
 * stages their parts from tape, one tape per worker, in timestamp order. Each part is checked by
 * length and SHA-256, and the parts of a database are concatenated into the cache once the last
 * one lands. An open that misses the cache starts one shared fill per basename before falling back
 * to direct reads. Volume UUIDs seen on mount are compared with remembered ones, and inspection
 * work goes through the same task queue as tape reads.
 */
using System.Buffers;
using System.Text.Json;
using NLog;
using Tmds.Fuse;
using Tmds.Linux;
using static Tmds.Linux.LibC;
using ZalreLor.Cache;
using ZalreLor.Diagnostics;
using ZalreLor.Integrity;
using ZalreLor.Library;
using ZalreLor.Scheduling;
using ZalreLor.Streams;
using ZoneTree;

namespace ZalreLor
{
    // Filesystem provider implementation for the FUSE filesystem
    public partial class FilesystemProvider : IFilesystemProvider, IFuseFileSystem, IDisposable
    {
        /// <summary>
        /// Job counters are changed only under lock(job), because part workers on several drives
        /// report into the same job at once. FailedFiles collects both targets the planner rejected
        /// and targets that failed during the pass.
        /// </summary>
        private async Task runDataBackfillAsync(MetadataBackfillJob job, CancellationToken ct)
        {
            // skippedFiles counts databases left out because they exceed the data cache budget;
            // they never enter targets.
            var (targets, skippedFiles) = missingData();
            if (skippedFiles > 0)
            {
                Log.Warn("Data backfill: {Skipped} databases left out — they do not fit in the data cache budget", skippedFiles);
            }

            var scannedUnique = targets.Count;
            // planDataTarget can yield null, and OfType drops those. For example, 10 scanned
            // targets with 8 planned give skippedDuplicates = 2, which is added to FailedFiles
            // below.
            var workable = targets.Select(planDataTarget).OfType<DataTarget>().ToList();
            var skippedDuplicates = scannedUnique - workable.Count;

            // Enqueue part by part: a tape holds many databases, so whole-file interleaving would hand the work to drives round-robin instead of each tape as one sweep.
            var partsToRead = new List<DataPart>();
            foreach (var target in workable)
            {
                // Any file in the staging directory whose name is not a current part's staged name
                // is deleted. This includes temp files from an interrupted read, since their names
                // carry an extra GUID and suffix.
                Directory.CreateDirectory(target.StagingDirectory);
                var keep = target.Parts.Select(p => Path.GetFileName(p.StagedPath)).ToHashSet(StringComparer.Ordinal);
                foreach (var orphan in Directory.EnumerateFiles(target.StagingDirectory))
                {
                    if (!keep.Contains(Path.GetFileName(orphan))) tryDeleteFile(orphan);
                }

                // Parts already staged by an earlier pass are reused, not re-read. Remaining
                // counts only the pending ones, and its reaching zero is what triggers assembly.
                var pending = target.Parts.Where(p => !isStaged(p)).ToList();
                target.Remaining = pending.Count;
                partsToRead.AddRange(pending);
            }

            lock (job)
            {
                job.SkippedDataFiles = skippedFiles;
                job.DataFiles = targets.Count;
                job.DataParts = partsToRead.Count;
                job.FailedFiles += skippedDuplicates;
            }
            Log.Info("Data backfill: {Files} databases, {Parts} parts to read ({MB:F0} MB) on {Tapes} tapes; {Skipped} left out", workable.Count, partsToRead.Count, partsToRead.Sum(p => p.Size) / 1048576d, partsToRead.Select(p => p.TapeId).Distinct().Count(), skippedFiles);

            // Databases that need no drive are already assembled this pass.
            foreach (var target in workable.Where(t => t.Remaining == 0))
                await assembleDataTargetAsync(job, target, ct);

            // Each tape's parts form one work item, so a tape is swept by a single worker while up
            // to driveCount tapes run at once. Parts whose basename has no parseable timestamp
            // sort last through long.MaxValue.
            await Parallel.ForEachAsync(partsToRead.GroupBy(p => p.TapeId).Select(g => g.OrderBy(p => TapeReadOrder.TryParseTimestamp(p.Basename) ?? long.MaxValue).ToList()).ToList(), new ParallelOptions { MaxDegreeOfParallelism = driveCount(), CancellationToken = ct }, async (parts, token) =>
            {
                // One tape at a time, parts in ascending archive-timestamp order — each part is a separate serial read, so consecutive parts would otherwise bounce across the tape.
                foreach (var part in parts)
                {
                    token.ThrowIfCancellationRequested();
                    // After one part of a database fails, its other parts are skipped without
                    // using tape time and are counted neither as done nor as failed.
                    if (part.Owner.Failed) continue;

                    var ok = false;
                    try
                    {
                        // Cancellation is not caught, so it ends the whole pass. Any other error
                        // marks the owning target failed, so it never assembles.
                        await stagePartAsync(part, token);
                        ok = true;
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        part.Owner.Failed = true;
                        Log.Warn(ex, "Data backfill: part {Index} ({Basename}, tape {TapeId}) of {Path} could not be read", part.Index, part.Basename, part.TapeId, part.Owner.File.File.LogicalPath);
                    }

                    lock (job)
                    {
                        if (ok) job.DataPartsDone++;
                        else job.DataPartsFailed++;
                    }

                    // Parts of one database can sit on different tapes handled by different
                    // workers. The Interlocked decrement lets exactly the worker that reaches zero
                    // assemble it, and a failed part never decrements, so its target never reaches
                    // zero.
                    if (ok && Interlocked.Decrement(ref part.Owner.Remaining) == 0 && !part.Owner.Failed)
                    {
                        await assembleDataTargetAsync(job, part.Owner, token);
                    }
                }
            });

            // Counted after all workers finish, so assembly failures recorded by
            // assembleDataTargetAsync are included too.
            lock (job) job.FailedFiles += workable.Count(t => t.Failed);
            Log.Info("Data backfill: {Cached} of {Files} databases cached, {Failed} parts failed", job.DataFilesCached, job.DataFiles, job.DataPartsFailed);
        }

        /// <summary>
        /// Throws IOException when there is no disk room, the tape read fails, the length differs
        /// or the hash differs. The backfill loop turns any such throw into a failure of the owning
        /// database.
        /// </summary>
        private async Task stagePartAsync(DataPart part, CancellationToken ct)
        {
            if (isStaged(part)) return; // An earlier, interrupted pass already staged this part.
            // Room is checked before any drive time is spent on the part.
            if (!_dataCache.HasRoomFor(part.Size)) throw new IOException($"not enough free disk space for {part.Size} bytes");

            // Stage to a temp file and move into place only after the read and its hash check: a part must never appear under its final name while still incomplete.
            var temp = $"{part.StagedPath}.{Guid.NewGuid():N}{StagingTempSuffix}";
            try
            {
                // CreateNew fails if the name already exists, and the GUID makes a collision
                // between repeated attempts unlikely. ReadWrite is needed because the same stream
                // is rewound and hashed after the tape writes into it.
                await using (var fs = new FileStream(temp, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 1 << 20))
                {
                    var result = await ExecuteTaskAsync(
                        new ReadWriteTask { Action = EActionType.Read, TapeId = part.TapeId, Path = part.Basename, DataStream = fs, YieldsDrive = true },
                        ct);
                    if (!result.Success) throw new IOException($"reading {part.Basename} from tape {part.TapeId} failed");
                    // The length is checked before hashing, so a short read fails without reading
                    // the whole file back.
                    if (fs.Length != part.Size) throw new IOException($"{part.Basename}: {fs.Length} bytes read, {part.Size} expected");
                    fs.Seek(0, SeekOrigin.Begin);
                    var hash = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(fs, ct)).ToLowerInvariant();
                    // A part without a descriptor hash is checked by length only. The comparison
                    // ignores case, while the computed hash is lower-case hex.
                    if (part.Sha256 != null && !string.Equals(hash, part.Sha256, StringComparison.OrdinalIgnoreCase))
                        throw new IOException($"{part.Basename}: content hash {hash} differs from the descriptor's {part.Sha256}");
                }
                // Overwrites any staged copy with the verified bytes. On every failure path before
                // this, the finally removes the temp file.
                File.Move(temp, part.StagedPath, true);
            }
            finally { tryDeleteFile(temp); }
        }

        // Concatenation is the cheap step (no tape time).
        private async Task assembleDataTargetAsync(MetadataBackfillJob job, DataTarget target, CancellationToken ct)
        {
            // Concatenates the staged parts, in target.Parts order, into one cache entry. It runs
            // at most once per target, either in the no-drive loop or from the worker whose
            // decrement reached zero.
            var file = target.File;
            try
            {
                // A database that is already cached counts as cached without re-reading its parts.
                if (!_dataCache.Contains(file.Basename))
                {
                    // Resolved now, not when the walk planned the backfill: a cached directory listing outlives an edited tape, and caching bytes under a stale basename would serve them as the wrong file.
                    if (!TryGetNode(file.File.LogicalPath, out var node) || node.Size != file.File.Size ||
                        !this._nodeToPath.TryGetValue(node.NodeId, out var current) || Path.GetFileName(current) != file.Basename)
                        throw new IOException("changed or deleted while its parts were read");

                    // The stream receives each part's staged path together with its descriptor
                    // hash.
                    await using var source = new ConcatenatedFileStream(target.Parts.Select(p => (p.StagedPath, p.Sha256)).ToList());
                    // Stored under the disk basename, with the tree size as the expected length
                    // and the target's whole-file hash. A false return is turned into a failure of
                    // this database.
                    if (!await _dataCache.PutFromStreamAsync(file.Basename, source, file.File.Size, target.ExpectedSha256, ct))
                        throw new IOException("not stored in the data cache (see above)");
                    Log.Info("Data cache: {Path} ({Size:F1} MB, {Parts} parts) assembled from staged parts", file.File.LogicalPath, file.File.Size / 1048576d, target.Parts.Count);
                }
                lock (job) job.DataFilesCached++;
                // Staging is removed only after the cache holds the file, so the parts survive
                // until assembly succeeds.
                tryDeleteDirectory(target.StagingDirectory);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                target.Failed = true;
                Log.Warn(ex, "Data backfill: {Path} could not be assembled", file.File.LogicalPath);
                tryDeleteDirectory(target.StagingDirectory); // Parts are restaged on the next run — a logged failure, not a silent gap.
            }
        }

        /// <summary>
        /// Interlocked.Read gives an untorn 64-bit value while fills on other threads increment
        /// these counters.
        /// </summary>
        public long DataCacheHits => Interlocked.Read(ref _dataCacheHits);
        public long DataCacheMisses => Interlocked.Read(ref _dataCacheMisses);

        /// <summary>
        /// The cache lives in a data-content subdirectory, with at most 100 GiB per file and 2 TiB
        /// in total.
        /// </summary>
        private static MetadataContentCache createDataCache(DirectoryInfo persistentDatabaseDirectory)
            => new(persistentDatabaseDirectory.CreateSubdirectory("data-content"))
            {
                Extensions = MetadataContentCache.DefaultDataExtensions,
                CacheSettings = false,
                MaxFileBytes = 100L * 1024 * 1024 * 1024,
                MaxTotalBytes = 2L * 1024 * 1024 * 1024 * 1024,
            };

        // Only single-part files have an expected hash from their descriptor; multi-part files are checked part by part.
        private string? dataCacheExpectedHash(string basename, bool multiPart)
            => multiPart ? null : _fileDescriptorStore.GetEntry(basename)?.Sha256;

        /// <summary>
        /// Returns an open cache stream, or null to make the caller read from tape directly. On a
        /// miss it blocks the open until the shared fill ends. A node with TapeId 0 is never served
        /// from the cache.
        /// </summary>
        private FileStream? openFromDataCache(string pathStr, FileNode node)
        {
            if (node.TapeId == 0 || !_dataCache.IsCacheable(pathStr, node.Size)) return null;
            if (!_nodeToPath.TryGetValue(node.NodeId, out var diskPath)) return null; // The node was listed against a tape the index has lost.
            var basename = Path.GetFileName(diskPath); // tree.Basename differs for relocated, NAS and continuation files; the tape file and its parts are named by disk basename.
            var multiPart = node.IsPartialFileDescriptor;

            // Null for multi-part files, so TryOpen then checks no whole-file hash.
            var expectedHash = dataCacheExpectedHash(basename, multiPart);
            if (_dataCache.TryOpen(basename, node.Size, expectedHash, out var cached))
            {
                Interlocked.Increment(ref _dataCacheHits);
                Log.Debug("Open: {Path} served from the data cache ({Basename})", pathStr, basename);
                return cached;
            }

            Interlocked.Increment(ref _dataCacheMisses);
            Log.Info("Open: {Path} ({Size:F1} MB{Parts}) not in the data cache — reading it from tape ({Basename})", pathStr, node.Size / 1048576d, multiPart ? ", multi-part" : "", basename);
            // A failed fill degrades to direct reads but says why — a tape that will not stream into the cache must not look like a healthy drive.
            bool filled;
            try
            {
                // Joins the shared fill for this basename, so several opens of one file cause a
                // single tape read.
                filled = fillDataCacheAsync(pathStr, basename, node.Size, multiPart).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Open: filling the data cache with {Path} was interrupted — reading it directly", pathStr);
                filled = false;
            }
            // The fresh entry is reopened with the same size and hash check, and null is returned
            // if the fill failed or the entry does not open.
            return filled && _dataCache.TryOpen(basename, node.Size, expectedHash, out var fresh) ? fresh : null;
        }

        // One fill per basename.
        // Outlives the open that triggered it: a consumer that stops reading still gets the file cached.
        private Task<bool> fillDataCacheAsync(string pathStr, string basename, long size, bool multiPart, CancellationToken ct = default)
            => _dataCacheFills.GetOrAdd(basename, key => new Lazy<Task<bool>>(() => Task.Run(async () =>
            {
                // The entry is removed when the fill ends, whether it succeeds or fails, so a
                // later miss can start a new fill. Lazy makes sure that when GetOrAdd races, only
                // one Task.Run ever starts.
                try { return await fillDataCacheCoreAsync(pathStr, basename, size, multiPart, ct); }
                finally { _dataCacheFills.TryRemove(basename, out _); }
            }))).Value;

        /// <summary>
        /// Before any tape read, the path is resolved again to a node, a disk basename and a size.
        /// A file that was renamed, relocated or resized since the open is not cached under the old
        /// basename.
        /// </summary>
        private async Task<bool> fillDataCacheCoreAsync(string pathStr, string basename, long size, bool multiPart, CancellationToken ct)
        {
            if (!_nodeToPath.TryGetValue(TryGetNode(pathStr, out var current) ? current.NodeId : 0, out var diskPath) || Path.GetFileName(diskPath) != basename || current.Size != size)
            {
                Log.Info("Data cache: {Path} changed or is gone — not cached", pathStr);
                return false;
            }

            var started = DateTime.UtcNow;
            try
            {
                // Reads the file from tape through the temporary directory, split at
                // WritePartThresholdBytes.
                await using var source = new ReadStream(pathStr, diskPath, _temporaryDirectory.FullName, this, WritePartThresholdBytes);
                // The tree's size decides the read length and the cache file's length; a disagreement never caches.
                if (source.Length != size)
                {
                    Log.Warn("Data cache: {Path} has {Actual} bytes on tape, the tree says {Expected} — not cached", pathStr, source.Length, size);
                    return false;
                }
                var cached = await _dataCache.PutFromStreamAsync(basename, source, size, dataCacheExpectedHash(basename, multiPart), ct);
                if (cached) Log.Info("Data cache: {Path} ({Size:F1} MB) cached in {Seconds:F0}s", pathStr, size / 1048576d, (DateTime.UtcNow - started).TotalSeconds);
                return cached;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                Log.Warn(ex, "Data cache: reading {Path} ({Basename}) failed", pathStr, basename);
                return false;
            }
        }

        // A database the consumer already read off durable tape must not wait for that tape again.
        private bool needsDataCache(ScannedFile file)
            => _dataCache.IsCacheable(file.File.LogicalPath, file.File.Size) && !_dataCache.Contains(file.Basename);

        // Holds the stream's lock so concurrent reads do not interleave their seeks.
        private int readFromDataCache(FileStream stream, ulong offset, Span<byte> buffer)
        {
            // Cache files start with a header of ContentOffset bytes, while offset is counted from
            // the start of the content. With 1000 content bytes, a read at offset 100 into a
            // 4096-byte buffer returns at most 900 bytes, and one at offset 1000 or beyond returns
            // 0.
            lock (stream)
            {
                var length = stream.Length - MetadataContentCache.ContentOffset;
                if ((long)offset >= length) return 0;
                stream.Seek(MetadataContentCache.ContentOffset + (long)offset, SeekOrigin.Begin);
                return stream.Read(buffer[..(int)Math.Min(buffer.Length, length - (long)offset)]);
            }
        }

        /// <summary>
        /// Copies bytes that a completed tape read already wrote into its stream into the cache, so
        /// the file need not be read again. Any error is logged and swallowed, so the read itself
        /// is unaffected.
        /// </summary>
        private void captureDataContent(ReadWriteTask task, string basename, string sha256)
        {
            try
            {
                // A relocated descriptor's path and multi-part flag take precedence over the
                // task's own.
                var path = task.RelocatedDescriptor?.Path ?? task.Path;
                var multiPart = task.RelocatedDescriptor?.IsPartialFileDescriptor ?? task.IsPartialFileDescriptor;
                // Multi-part bytes never become a content entry.
                if (multiPart || !task.DataStream.CanSeek || !_dataCache.IsCacheable(path, task.DataStream.Length)) return;
                // The stream is rewound so the whole content is copied, wherever the tape read
                // left its position.
                task.DataStream.Seek(0, SeekOrigin.Begin);
                _dataCache.PutFromStream(basename, task.DataStream, task.DataStream.Length, sha256);
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "captureDataContent: could not cache {Path} ({Basename})", task.Path, basename);
            }
        }

        // Wraps every controller built for discovery so each fresh mount is checked against _knownVolumeUuids.
        private ITapeLibraryController withVolumeIdentityMonitor(ITapeLibraryController controller)
        {
            // Remembered UUIDs are seeded from the inventory cache first and the integrity state
            // second, so for the same label the integrity state wins.
            foreach (var entry in _inventoryCache.Snapshot())
                if (!string.IsNullOrEmpty(entry.VolumeUuid)) _knownVolumeUuids[entry.Label] = entry.VolumeUuid;
            foreach (var (label, uuid) in _integrityState.Read(s => s.Volumes))
                if (!string.IsNullOrEmpty(uuid)) _knownVolumeUuids[label] = uuid;
            // The reader is chosen from this controller. The monitor is handed a lambda that reads
            // the field on each call, so a later assignment also reaches monitors built earlier.
            this._readVolumeUuid = controller is IVolumeIdentitySource source ? source.GetVolumeUuid : LtfsVolumeIdentity.TryRead;

            return new VolumeIdentityMonitor(controller, mountPoint => _readVolumeUuid(mountPoint), onVolumeObserved);
        }

        private string? knownVolumeUuid(string label) => _knownVolumeUuids.TryGetValue(label, out var uuid) ? uuid : null;

        /// <summary>
        /// The suspect dictionary is used as a set, and its values are never read. An empty label
        /// is never suspect.
        /// </summary>
        private bool isVolumeIdentitySuspect(string label) => !string.IsNullOrEmpty(label) && _volumeIdentitySuspects.ContainsKey(label);

        // A successful rescan read the tape's own current identity, so whatever triggered the suspicion is moot. The expectation is already updated by the mount that found it.
        private void volumeRescanned(string label)
        {
            if (!string.IsNullOrEmpty(label)) _volumeIdentitySuspects.TryRemove(label, out _);
        }

        /// <summary>
        /// Updates both the in-memory map and the persisted integrity state, so the expectation
        /// survives a restart.
        /// </summary>
        private void rememberVolumeUuid(string label, string uuid)
        {
            _knownVolumeUuids[label] = uuid;
            _integrityState.Update(s => s.Volumes[label] = uuid);
        }

        /// <summary>
        /// Cases are checked in order: no UUID read means no check, a freshly formatted tape's UUID
        /// is accepted, an unknown label is recorded, a match does nothing, and only a mismatch
        /// marks the tape suspect.
        /// </summary>
        private void onVolumeObserved(string label, string? observed, bool formatted)
        {
            if (string.IsNullOrEmpty(observed))
            {
                Log.Debug("Tape identity: volume UUID of {Label} not available — identity not checked", label);
                return;
            }

            if (formatted)
            {
                Log.Info("Tape identity: tape {Label} formatted, new volume UUID {Uuid}", label, observed);
                rememberVolumeUuid(label, observed);
                return;
            }

            var expected = knownVolumeUuid(label);
            if (expected == null)
            {
                Log.Info("Tape identity: recording volume UUID {Uuid} for tape {Label}", observed, label);
                rememberVolumeUuid(label, observed);
                _inventoryCache.TryUpdate(label, entry =>
                {
                    // For an entry that already carries a UUID, the callback yields null instead
                    // of a clone. A clone is used otherwise, so the shared entry is never modified
                    // in place.
                    if (entry.VolumeUuid != null) return null;
                    var updated = cloneCacheEntry(entry);
                    updated.VolumeUuid = observed;
                    return updated;
                });
                return;
            }

            if (string.Equals(expected, observed, StringComparison.OrdinalIgnoreCase)) return;

            // Mismatch: the cartridge under this label is not the one last verified (reformatted/replaced out of band). The cached mapping describes the old tape — drop it and refuse to trust this tape's identity until a rescan proves the contents again.
            Log.Error("Tape identity: tape {Label} has volume UUID {Observed}, expected {Expected} — the cartridge was reformatted or replaced outside the driver. Its cached inventory is dropped; it will be rescanned on the next library load. Check the cartridge before trusting files listed from it.", label, observed, expected);
            _volumeIdentitySuspects[label] = 0;
            try
            {
                // If the inventory cannot be dropped, the error is logged, and the suspect flag
                // and new UUID are still recorded.
                _inventoryCache.Remove(label);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Tape identity: could not drop the cached inventory of {Label}", label);
            }
            // The expectation becomes the observed UUID, so the next mount of this cartridge does
            // not report the mismatch again. The suspicion remains until volumeRescanned clears
            // it.
            _knownVolumeUuids[label] = observed;
            _integrityState.Update(s =>
            {
                s.Volumes[label] = observed;
                s.IdentityEvents.Add(new VolumeIdentityEvent { Label = label, Expected = expected, Observed = observed, DetectedUtc = DateTime.UtcNow });
                // Keeps the newest 200 events by removing the oldest from the front. For example,
                // 203 events lose their first 3.
                if (s.IdentityEvents.Count > 200) s.IdentityEvents.RemoveRange(0, s.IdentityEvents.Count - 200);
            });
        }

        // Copy via serialization so shared store instances are never mutated; callers persist the clone.
        private static CachedTapeInventory cloneCacheEntry(CachedTapeInventory entry)
            => JsonSerializer.Deserialize<CachedTapeInventory>(JsonSerializer.SerializeToUtf8Bytes(entry))!;

        public IReadOnlyList<VolumeIdentityInfo> GetVolumeIdentities()
        {
            string[] loaded;
            // _tapes is read under its lock because drive workers use it too. Drives with no slot
            // label are left out.
            lock (_tapes) loaded = _tapes.Values.Select(t => t.Slot?.Label ?? "").Where(l => l.Length > 0).ToArray();
            return loaded.Union(_knownVolumeUuids.Keys).OrderBy(l => l, StringComparer.Ordinal)
                .Select(l => new VolumeIdentityInfo(l, knownVolumeUuid(l), _inventoryCache.Get(l)?.VolumeUuid, isVolumeIdentitySuspect(l))).ToList();
        }

        public IReadOnlyList<VolumeIdentityEvent> GetVolumeIdentityEvents()
            => _integrityState.Read(s => s.IdentityEvents);

        // Runs on the drive worker like any other task: loads the tape under that id and hands the mount point to the callback.
        private async Task runInspectionAsync(DriveSlot drive, ReadWriteTask task, CancellationToken cancellationToken)
        {
            // One centralized LoadTapeAsync covers shelved tapes (takes a pool drive, unloads after) and occupied drives — identical to a task's own load.
            if (task.Inspection == null) throw new InvalidOperationException("inspection task without a callback");
            // The tape is found by id at run time, not at enqueue time, because the library can be
            // reloaded in between.
            TapeInventoryInfo tape;
            lock (_tapes)
            {
                var found = _tapes.Values.FirstOrDefault(t => t.Id == task.TapeId);
                if (found == null) throw new Exception(">" + task.TapeId + "< Tape not found");
                tape = found;
            }
            // ExpectedLabel was captured when the task was queued. If that id now belongs to
            // another cartridge, the inspection is refused rather than run on the wrong tape.
            if (task.ExpectedLabel is { } expected && tape.Slot?.Label != expected)
                throw new InvalidOperationException($"tape id {task.TapeId} is now {tape.Slot?.Label}, not {expected} (library reloaded) — inspection dropped");
            // A failed load surfaces as TapeSwitchingException, and the callback does not run.
            if (!await drive.LoadTapeAsync(_controller, tape, cancellationToken)) throw new TapeSwitchingException();
            var mountPoint = drive.Tape?.MountingPoint ?? throw new InvalidOperationException("tape is not mounted");
            // Exceptions from the callback propagate to the drive worker like those of any other
            // task.
            await task.Inspection(tape, mountPoint, cancellationToken);
        }

        /// <summary>
        /// Queues an Inspect task and waits for the drive worker's result. A reported failure
        /// becomes an IOException for the caller.
        /// </summary>
        private async Task executeInspectionAsync(TapeInventoryInfo tape, bool lowPriority, Func<TapeInventoryInfo, string, CancellationToken, ValueTask> inspection, CancellationToken cancellationToken, bool yieldsDrive = false)
        {
            var task = new ReadWriteTask { Action = EActionType.Inspect, TapeId = tape.Id, ExpectedLabel = tape.Slot?.Label, LowPriority = lowPriority, YieldsDrive = yieldsDrive, Inspection = inspection };
            // Continuations run asynchronously, so the worker that completes the task never runs
            // the caller's code inline on its own thread.
            var tcs = new TaskCompletionSource<ReadWriteTaskResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            _taskQueue.Add((task, tcs), cancellationToken);
            // A caller given up on before the worker starts the task takes it back out of the queue here; once running it finishes like other tasks.
            await using var cancellation = cancellationToken.Register(() =>
            {
                // Withdrawal only succeeds while the task is still queued, and then the caller's
                // await ends as cancelled. Otherwise the running task completes normally.
                if (_taskQueue.TryWithdraw(task)) tcs.TrySetCanceled(cancellationToken);
            });
            var result = await tcs.Task;
            if (!result.Success) throw new IOException($"inspection of tape {tape.Slot?.Label} reported failure");
        }

        public int BackgroundQueueDepth => _taskQueue.BackgroundDepth;
        internal TimeSpan BackgroundIdleAfter { get => _taskQueue.BackgroundIdleAfter; set => _taskQueue.BackgroundIdleAfter = value; }

        /// <summary>
        /// Setting the reader replaces the health monitor with one built around it.
        /// </summary>
        internal Func<string, string, string> LtfsAttributeReader { set => _health = new TapeHealthMonitor(value); }

        /// <summary>
        /// The health check runs only if a tape is now loaded and mounted and it differs from
        /// tapeBefore. Re-finding the same tape in the drive does not repeat the check.
        /// </summary>
        private void checkHealthAfterLoad(DriveSlot drive, uint? tapeBefore)
        {
            var tape = drive.Tape;
            if (tape is not { IsLoaded: true } || tape.MountingPoint is not { } mountPoint || tape.Id == tapeBefore) return;
            _health.CheckAfterLoad(tape.Slot, mountPoint);
        }
    }
}
