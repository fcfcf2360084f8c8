/*
 * Presents the tape library's contents as a FUSE filesystem and prepares the drives for later
 * work. StartAsync resets the controller and builds the in-memory tree in two phases. Phase 1
 * imports each tape from its inventory-cache record. Phase 2 loads every tape whose record is
 * missing or fails validation into a free drive and reads its ".idx" descriptor files. Later tape
 * mutations follow one order: invalidateCacheBeforeMutation, then loadTapeForMutationAsync, then
 * updateCacheAfterWrite or updateCacheAfterDelete, with restoreCacheAfterAbortedMutation used when
 * loading fails. The FUSE callbacks GetAttr and Open turn the raw path into a tree key with
 * pathToString. Open then binds one file handle to a backing source, kept in per-handle
 * dictionaries. The shared state is _tapes (tape id to inventory info), _fileSystemTree guarded by
 * _treeLock during startup, and _nodeToPath, which maps node id to the basename of its descriptor.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using NLog;
using ZoneTree;
using Tmds.Fuse;
using Tmds.Linux;
using ZalreLor.Cache;
using ZalreLor.Diagnostics;
using ZalreLor.Library;
using ZalreLor.Streams;

namespace ZalreLor;

public partial class FilesystemProvider : IFilesystemProvider, IFuseFileSystem, IDisposable
{
    /// <summary>
    /// Rebuilds the whole inventory and must finish before the drives are handed to the task queue
    /// at the end. Cancellation stops phase 1 early and is passed into every controller and drive
    /// call.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        StartupProgress.Begin();
        // The reset returns every slot. Drive slots become the scanning workers; only non-empty
        // library slots that are not special tapes count as inventory.
        var slots = await _controller.ResetAsync(cancellationToken);
        var drives = slots.Where(s => s is DriveSlot).OfType<DriveSlot>().ToList();
        var allTapes = slots
            .Where(s => s is LibrarySlot && !s.IsEmpty)
            .OfType<LibrarySlot>()
            .Where(s => !s.IsSpecialTape)
            .ToList();
        
        // Locked because the phase 2 workers add entries concurrently on several drives.
        lock (_tapes)
            _tapes.Clear();

        // Tape ids start at 1. Open treats a node with TapeId 0 as having no tape content, so 0 is
        // never given to a real tape here.
        var tapeIdx = 1;
        StartupProgress.ReadingCache(allTapes.Count);

        /*
         * Phase 1: for every tape whose inventory cache is still valid, import
         * its file descriptors from the inventory cache instead of scanning the
         * tape. Tapes without (or with a stale) cache entry are collected in
         * `tapesNeedingScan` for the full positioning scan below.
         */
        var tapesNeedingScan = new List<LibrarySlot>();
        var cachedTapes = 0;
        foreach (var librarySlot in allTapes)
        {
            if (cancellationToken.IsCancellationRequested)
                break;
            
            // The inventory cache is keyed by label, so a tape without a label can never hit it
            // and always goes to the full scan.
            if (string.IsNullOrEmpty(librarySlot.Label))
            {
                tapesNeedingScan.Add(librarySlot);
                continue;
            }

            var cached = _inventoryCache.Get(librarySlot.Label);
            if (cached == null)
            {
                tapesNeedingScan.Add(librarySlot);
                continue;
            }

            /*
             * Validate the whole cached record before committing anything to
             * the in-memory inventory.
             */
            var validated = new List<(string Basename, FileDescriptor Descriptor)>(cached.Basenames.Count);
            var cacheBroken = false;
            // Every basename must pass before anything is registered. One bad entry sends the
            // whole tape to phase 2 and leaves no partial import in the tree.
            foreach (var indexName in cached.Basenames)
            {
                // Tombstoned basenames are skipped quietly and do not break the cache for the
                // tape.
                if (_tombstones.Contains(indexName))
                    continue; /* deleted earlier; the descriptor must not resurface */

                var descriptor = _fileDescriptorStore.GetEntry(indexName);
                if (descriptor == null)
                {
                    /* cache and descriptor store drifted apart: distrust the whole tape */
                    Log.Warn("StartAsync[cache]: tape {Label} cached basename {Basename} missing from descriptor store; falling back to full scan",
                        librarySlot.Label, indexName);
                    cacheBroken = true;
                    break;
                }

                // refreshDescriptorFromTapeAsync stores a descriptor with TapeVerified false when
                // the tape could not confirm it, so any tape holding such a descriptor is
                // rescanned here.
                if (!descriptor.TapeVerified)
                {
                    Log.Warn("StartAsync[cache]: tape {Label} has descriptors not verified against tape (e.g. {Basename}); falling back to full scan",
                        librarySlot.Label, indexName);
                    cacheBroken = true;
                    break;
                }

                validated.Add((indexName, descriptor));
            }

            if (cacheBroken)
            {
                tapesNeedingScan.Add(librarySlot);
                continue;
            }

            // The id is drawn only after validation, so a rejected cache uses no number. Example:
            // tapes A (hit), B (broken), C (hit) get ids 1 and 2 here, and B receives the next
            // free id when phase 2 scans it.
            uint currentTapeIndex;
            lock (_tapes)
            {
                currentTapeIndex = (uint)tapeIdx++;
                _tapes.TryAdd(currentTapeIndex, new TapeInventoryInfo(currentTapeIndex, librarySlot)
                {
                    FreeSpace = cached.FreeSpace,
                    TotalSpace = cached.TotalSpace,
                    IsReadOnly = cached.IsReadOnly
                });
            }

            // Runs outside the _tapes lock; registerDescriptorOnStartup takes _treeLock itself.
            foreach (var (indexName, descriptor) in validated)
                registerDescriptorOnStartup(descriptor, indexName, currentTapeIndex);

            cachedTapes++;
            Log.Info("StartAsync[cache]: hit for tape {Label} (tapeId={TapeId}, files={Count}, free={Free}, ro={ReadOnly})",
                librarySlot.Label, currentTapeIndex, validated.Count, cached.FreeSpace, cached.IsReadOnly);
        }
        
        Log.Info("StartAsync: phase 1 complete — {Hits} fast-path hits, {Misses} tapes need full scan", cachedTapes, tapesNeedingScan.Count);
        StartupProgress.CacheComplete(cachedTapes, tapesNeedingScan.Count);

        /*
         * Phase 2: full positioning scan for the remaining tapes. The fill
         * level of the collection cannot grow after this point (tapes only
         * get removed), hence CompleteAdding() + ForEachAsync over all
         * collected tapes.
         */
        // With no drive available the scan is skipped, and the tapes that needed it receive no id
        // in this method.
        if (tapesNeedingScan.Count > 0 && drives.Count > 0)
        {
            // Ids continue from phase 1 and are drawn under the _tapes lock by the scan workers.
            var skippedTapes = await scanTapesAsync(drives, tapesNeedingScan, () => (uint)tapeIdx++, cancellationToken);
            if (skippedTapes > 0)
                Log.Warn("StartAsync: phase 2 complete — {Skipped} of {Total} scanned tapes were skipped (see errors above)",
                    skippedTapes, tapesNeedingScan.Count);
            else
                Log.Info("StartAsync: phase 2 complete — {Total} tapes scanned", tapesNeedingScan.Count);
        }

        StartupProgress.Finishing();

        // These steps run after both phases, so they see the tree built from cached and scanned
        // tapes alike.
        registerOfflineTapes(slots);

        // Receives the number of tapes that needed scanning, not the number actually scanned.
        // Skipped tapes still count toward it.
        await persistAfterScanAsync(tapesNeedingScan.Count, cancellationToken);
        applyReclamationState();
        pruneContentCache();

        // The drives are published to _drives and the task queue only at the end, after the tree
        // is complete.
        lock (_drives)
        {
            _drives.Clear();
            _drives.AddRange(drives);
            
            _taskQueue.SetDrives(drives);
        }
    }
    
    /// <summary>
    /// Example: EtaSeconds 125.6 rounds to 126 and prints as 00:02:06; a null estimate prints "?".
    /// </summary>
    private static void logScanProgress(StartupProgressSnapshot progress)
    {
        var eta = progress.EtaSeconds is { } s
            ? TimeSpan.FromSeconds(Math.Round(s)).ToString()
            : "?";

        Log.Info("StartAsync[scan]: progress {Scanned}/{Total} tapes ({Skipped} skipped) — elapsed {Elapsed}, ETA ~{Eta}",
            progress.TapesScanned, progress.TapesToScan, progress.TapesSkipped,
            TimeSpan.FromSeconds(Math.Round(progress.ElapsedSeconds)), eta);
    }

    /*
     * Durably persist the descriptor store once a scan pass is complete, so the
     * per-tape inventory cache (written independently) can never point at
     * descriptors that are not yet durable — e.g. after an unclean restart.
     */
    private async Task persistAfterScanAsync(int scannedTapes, CancellationToken cancellationToken)
    {
        // Phase 1 only reads the store and never writes it, so with nothing to scan there is
        // nothing new to flush.
        if (scannedTapes == 0)
            return;

        try
        {
            await _fileDescriptorStore.FlushAsync(cancellationToken);
            Log.Info("StartAsync: descriptor store flushed after full scan");
        }
        catch (Exception ex)
        {
            // A flush failure is logged and does not fail startup.
            Log.Warn(ex, "StartAsync: failed to flush descriptor store — cache may be inconsistent after an unclean restart");
        }
    }

    /*
     * Re-read one tape-resident descriptor while its tape is mounted and
     * refresh the stored descriptor from its content. The descriptor read from
     * tape is marked as verified; a hash missing on tape is taken over from the
     * stored descriptor when the sizes match.
     */
    private async ValueTask refreshDescriptorFromTapeAsync(DriveSlot drive, string tapePath,
        CancellationToken cancellationToken)
    {
        // Example: basename "a.bin" gives the descriptor file "a.idx" under the tape's mounting
        // point.
        var basename = Path.GetFileName(tapePath);
        try
        {
            // An unmounted tape throws here, and the catch below turns that into an unverified
            // entry.
            var mountingPoint = drive.Tape?.MountingPoint
                                ?? throw new InvalidOperationException("tape is not mounted");
            var idxPath = Path.Combine(mountingPoint, Path.ChangeExtension(basename, ".idx"));

            FileDescriptor? descriptor;
            await using (var stream = File.OpenRead(idxPath))
                descriptor = await JsonSerializer.DeserializeAsync<FileDescriptor>(stream,
                    cancellationToken: cancellationToken);
            if (descriptor == null)
                throw new InvalidDataException($"empty descriptor in {idxPath}");

            /* tape content: every descriptor read from tape is complete */
            descriptor.TapeVerified = true;

            /* keep the stored hash if the tape copy has none and the sizes line up */
            var preserved = _fileDescriptorStore.GetEntry(basename);
            // Example: tape copy has size 100 and no hash, stored entry has size 100 and hash H,
            // so H is kept. If the stored size were 90, the hash would stay null.
            if (descriptor.Sha256 == null && preserved != null)
            {
                var inheritedHash = preserved.Sha256;
                if (inheritedHash != null && preserved.Size == descriptor.Size)
                    descriptor.Sha256 = inheritedHash;
            }

            // The start position comes from the stored entry, not from tape, and is null when no
            // entry exists.
            descriptor.SetStartPosition(preserved?.GetStartPosition());
            _fileDescriptorStore.UpdateEntry(basename, descriptor);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Warn(ex, "refreshDescriptorFromTapeAsync: could not refresh descriptor {Basename} from tape — marking it unverified",
                new object[] { basename });

            /* not confirmed by the tape; let a future drive mount verify it */
            var cachedDescriptor = _fileDescriptorStore.GetEntry(basename);
            // The replacement copies the stored metadata and hash with TapeVerified false. The
            // next startup then rejects the inventory cache of the tape holding it and scans that
            // tape. Nothing is written when no stored entry exists.
            if (cachedDescriptor != null)
                _fileDescriptorStore.UpdateEntry(basename, new FileDescriptor
                {
                    Path = cachedDescriptor.Path,
                    Size = cachedDescriptor.Size,
                    ModificationTime = cachedDescriptor.ModificationTime,
                    AccessTime = cachedDescriptor.AccessTime,
                    ChangeTime = cachedDescriptor.ChangeTime,
                    IsPartialFileDescriptor = cachedDescriptor.IsPartialFileDescriptor,
                    TapeVerified = false,
                    Sha256 = cachedDescriptor.Sha256
                });
        }
    }

    /*
     * Load a tape into a drive for a write/delete/rename and surface an aborted
     * mount as TapeSwitchingException rather than letting the caller continue
     * without a loaded tape.
     * On failure the inventory cache is restored from the pre-mutation snapshot.
     */
    private async ValueTask loadTapeForMutationAsync(DriveSlot drive, TapeInventoryInfo tape,
        CachedTapeInventory preMutationSnapshot, CancellationToken cancellationToken)
    {
        // The snapshot is restored both when loading throws and when it returns false. The caller
        // sees the original exception or a TapeSwitchingException and never continues without a
        // loaded tape.
        bool loaded;
        try
        {
            loaded = await drive.LoadTapeAsync(_controller, tape, cancellationToken);
        }
        catch
        {
            restoreCacheAfterAbortedMutation(preMutationSnapshot);
            throw;
        }

        if (!loaded)
        {
            restoreCacheAfterAbortedMutation(preMutationSnapshot);
            throw new TapeSwitchingException();
        }
    }

    /// <summary>
    /// A null snapshot means the tape had no record before the mutation, so none is recreated. A
    /// suspect volume identity also blocks the restore. A failed Put is only logged, and the tape
    /// then stays uncached until it is scanned.
    /// </summary>
    private void restoreCacheAfterAbortedMutation(CachedTapeInventory? snapshot)
    {
        if (snapshot == null || isVolumeIdentitySuspect(snapshot.Label))
            return;

        try
        {
            _inventoryCache.Put(snapshot);
        }
        catch (Exception ex)
        {
            Log.Warn(ex, "restoreCacheAfterAbortedMutation: failed to restore cache for tape {Label}", snapshot.Label);
        }
    }

    /*
     * About to mutate a tape: drop its cache FIRST (a crash before the end of
     * the mutation must not leave the basename list claiming files that do not
     * exist). Returns the previous record (if any) so updateCacheAfterWrite /
     * updateCacheAfterDelete can re-publish a consistent list after the
     * mutation, based on what was on the tape BEFORE the mutation.
     */
    private CachedTapeInventory? invalidateCacheBeforeMutation(TapeInventoryInfo tape)
    {
        // Unlabelled tapes have no record to drop and yield null.
        var label = tape.Slot?.Label;
        if (string.IsNullOrEmpty(label))
            return null;

        try
        {
            // Read before Remove, so the returned snapshot is the record that existed just before
            // invalidation.
            var preInvalidationSnapshot = _inventoryCache.Get(label);
            if (_inventoryCache.Remove(label))
                Log.Debug("invalidateCacheBeforeMutation: dropped cache for tape {Label} before mutation", label);
            return preInvalidationSnapshot;
        }
        catch (Exception ex)
        {
            Log.Warn(ex, "invalidateCacheBeforeMutation: failed to drop cache for tape {Label}", label);
            return null;
        }
    }

    /*
     * Re-publish the tape's inventory cache after a successful write. Uses the
     * PRE-invalidation snapshot as the baseline; without one the tape stays
     * uncached.
     */
    private void updateCacheAfterWrite(TapeInventoryInfo tape, string newBasename,
        CachedTapeInventory? preInvalidationSnapshot)
    {
        var label = tape.Slot?.Label;
        if (string.IsNullOrEmpty(label) || string.IsNullOrEmpty(newBasename))
            return;

        // A suspect volume identity leaves the tape uncached after the write.
        if (isVolumeIdentitySuspect(label))
            return;

        try
        {
            var baselineBasenames = preInvalidationSnapshot;
            if (baselineBasenames == null)
            {
                /* No baseline to add to — leave the cache absent rather than fabricate a list that may omit real descriptors. */
                Log.Debug("updateCacheAfterWrite: no baseline for tape {Label}; leaving it uncached for a full re-scan", label);
                return;
            }

            // Example: baseline [a.idx, b.idx] plus new c.idx gives [a.idx, b.idx, c.idx]. A
            // basename already in the list is not added twice, so rewriting an existing file keeps
            // the count.
            var basenames = new List<string>(baselineBasenames.Basenames.Count + 1);
            basenames.AddRange(baselineBasenames.Basenames);
            if (!basenames.Contains(newBasename))
                basenames.Add(newBasename);

            // Space and read-only flags come from the in-memory tape info, while the scan time is
            // kept from the baseline.
            var freeSpace = tape.FreeSpace;
            var totalSpace = tape.TotalSpace;
            var readOnly = tape.IsReadOnly;

            _inventoryCache.Put(new CachedTapeInventory
            {
                Label = label,
                SchemaVersion = 1,
                ScannedAtUnix = baselineBasenames.ScannedAtUnix,
                FreeSpace = freeSpace,
                TotalSpace = totalSpace,
                IsReadOnly = readOnly,
                Basenames = basenames,
                VolumeUuid = baselineBasenames.VolumeUuid ?? knownVolumeUuid(label)
            });
        }
        catch (Exception ex)
        {
            Log.Warn(ex, "updateCacheAfterWrite: failed for tape {Label}, basename {Basename}", label, newBasename);
        }
    }

    private void updateCacheAfterDelete(TapeInventoryInfo tape, string removedBasename,
        CachedTapeInventory? preInvalidationSnapshot)
    {
        var label = tape.Slot?.Label;
        if (string.IsNullOrEmpty(label) || string.IsNullOrEmpty(removedBasename))
            return;

        if (isVolumeIdentitySuspect(label))
            return;

        try
        {
            // Without a baseline the tape stays uncached and is rescanned on the next start.
            var baselineBasenames = preInvalidationSnapshot;
            if (baselineBasenames == null)
                return;

            // Ordinal comparison removes only exact matches. Example: [a.idx, b.idx] minus b.idx
            // leaves [a.idx], and removing a name that is not listed leaves the list unchanged.
            var basenames = baselineBasenames.Basenames
                .Where(b => !string.Equals(b, removedBasename, StringComparison.Ordinal))
                .ToList();

            var freeSpace = tape.FreeSpace;
            var totalSpace = tape.TotalSpace;
            var readOnly = tape.IsReadOnly;

            _inventoryCache.Put(new CachedTapeInventory
            {
                Label = label,
                SchemaVersion = 1,
                ScannedAtUnix = baselineBasenames.ScannedAtUnix,
                FreeSpace = freeSpace,
                TotalSpace = totalSpace,
                IsReadOnly = readOnly,
                Basenames = basenames,
                VolumeUuid = baselineBasenames.VolumeUuid ?? knownVolumeUuid(label)
            });
        }
        catch (Exception ex)
        {
            Log.Warn(ex, "updateCacheAfterDelete: failed for tape {Label}, basename {Basename}", label, removedBasename);
        }
    }


    /*
     * Returns true when the on-disk record was found and removed; a tape
     * without a record is re-scanned on the next StartAsync.
     */
    public bool FlushInventoryCache(string label)
    {
        // An empty label removes nothing and reports false.
        if (string.IsNullOrEmpty(label))
            return false;
        
        var removed = _inventoryCache.Remove(label);
        Log.Info("FlushInventoryCache: label={Label}, removed={Removed}", label, removed);
        return removed;
    }

    public int FlushAllInventoryCaches()
    {
        var removed = _inventoryCache.RemoveAll();
        Log.Info("FlushAllInventoryCaches: removed {Count} entries", removed);
        return removed;
    }

    public IReadOnlyCollection<CachedTapeInventory> ListInventoryCache() => _inventoryCache.Snapshot();

    /*
     * Register one descriptor during a startup scan, tolerating duplicate
     * paths: on a collision the descriptor with the newer modification time
     * wins and the orphan basename is logged for manual cleanup.
     */
    private void registerDescriptorOnStartup(FileDescriptor fileDescriptor, string indexName, uint tapeId)
    {
        // The whole registration, including collision handling, runs under _treeLock, so
        // concurrent phase 2 workers cannot both pass the existence check for one path.
        lock (_treeLock)
        {
            // createFileNode returns a non-zero node id on success. On failure it returns 0 and
            // sets errorCode.
            var node = createFileNode(
                fileDescriptor.Path,
                tapeId,
                out var errorCode,
                (long)fileDescriptor.Size,
                fileDescriptor.AccessTime,
                fileDescriptor.ModificationTime,
                fileDescriptor.ChangeTime,
                fileDescriptor.IsPartialFileDescriptor,
                true);
            if (node != 0)
            {
                // The node is mapped to its descriptor basename, which Open later uses to find the
                // file on tape.
                _nodeToPath.TryAdd(node, indexName);
                return;
            }

            // Only EEXIST gets duplicate handling; any other error drops this descriptor with a
            // warning.
            if (errorCode != -LibC.EEXIST)
            {
                Log.Warn("StartAsync: failed to register {Path} from {Basename} on tape {TapeId} (errorCode={ErrorCode})",
                    fileDescriptor.Path, indexName, tapeId, errorCode);
                return;
            }

            /* The path is already known: keep either the incoming descriptor or the existing one. */
            if (!TryGetNode(fileDescriptor.Path, out var existingNode) ||
                !_nodeToPath.TryGetValue(existingNode.NodeId, out var existingTapePath))
            {
                Log.Warn("StartAsync: cannot register {Path} from {Basename} on tape {TapeId} — path already exists as something else (isDir={IsDir})",
                    fileDescriptor.Path, indexName, tapeId, existingNode.IsDir);
                return;
            }

            // The newer modification time wins and a tie keeps the existing node. Example:
            // existing mtime 100 and incoming 100 keep the existing node; incoming 101 replaces
            // it.
            if (fileDescriptor.ModificationTime > existingNode.ModificationTime)
            {
                Log.Warn("StartAsync: duplicate descriptor for {Path} — keeping newer {NewBasename} (mtime={NewMtime}, tape={NewTapeId}); orphan {OldBasename} (mtime={OldMtime}, tape={OldTapeId}) should be cleaned manually",
                    fileDescriptor.Path, indexName, fileDescriptor.ModificationTime, tapeId,
                    existingTapePath, existingNode.ModificationTime, existingNode.TapeId);

                existingNode.Size = (long)fileDescriptor.Size;
                existingNode.AccessTime = fileDescriptor.AccessTime;
                existingNode.ModificationTime = fileDescriptor.ModificationTime;
                existingNode.ChangeTime = fileDescriptor.ChangeTime;
                existingNode.TapeId = tapeId;
                existingNode.IsPartialFileDescriptor = fileDescriptor.IsPartialFileDescriptor;
                // The updated node is written back under the same path and node id, so the inode
                // number stays stable while the tape and size change.
                _fileSystemTree.Upsert(fileDescriptor.Path, existingNode);
                // Reads of this node now resolve to the newer basename. The older basename stays
                // in the descriptor store and in the inventory cache records.
                _nodeToPath[existingNode.NodeId] = indexName;
            }
            else
            {
                Log.Warn("StartAsync: duplicate descriptor for {Path} — keeping existing {KeepBasename} (mtime={KeepMtime}, tape={KeepTapeId}); orphan {OrphanBasename} (mtime={OrphanMtime}, tape={OrphanTapeId}) should be cleaned manually",
                    fileDescriptor.Path, existingTapePath, existingNode.ModificationTime, existingNode.TapeId,
                    indexName, fileDescriptor.ModificationTime, tapeId);
            }
        }
    }
    
    private static string pathToString(ReadOnlySpan<byte> path)
    {
        // Examples: "" and "." give "/", and "dir/file/" gives "/dir/file", so every tree key has
        // one leading slash and no trailing one.
        if (path.Length == 0) return "/";
        var result = System.Text.Encoding.UTF8.GetString(path);
        if (result == "." || string.IsNullOrEmpty(result)) return "/";
        // Tmds.Fuse usually provides paths without leading slash (e.g. "test.txt" or "file1/PACKAGES")
        if (!result.StartsWith('/')) result = "/" + result;
        if (result.Length > 1 && result.EndsWith('/')) result = result.TrimEnd('/');
        return result;
    }

    public bool TryGetNode(string path, out FileNode node) =>
        _fileSystemTree.TryGet(ref path, out node!);

    public bool TryGetTapePath(ulong nodeId, out string tapePath) =>
        _nodeToPath.TryGetValue(nodeId, out tapePath!);

    private bool pathExists(string path)
    {
        return _fileSystemTree.ContainsKey(ref path);
    }

    /*
     * Synthetic /locks/ directory: reserved for lockfiles created on the
     * filesystem mount. These paths never reach tape.
     */
    private static bool isLockPath(string path) => path.StartsWith(LockPathPrefix, StringComparison.Ordinal);

    /*
     * Cache file backing a lock path: hex-of-SHA1 of the path keeps the cache
     * filename free of slashes.
     */
    private string lockCachePath(string path)
    {
        var hash = System.Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(path))).ToLowerInvariant();
        return Path.Combine(_temporaryDirectory.FullName, hash);
    }

    /// <summary>
    /// Returns 0 with the stat filled from the tree node, or ENOENT when the path has no node.
    /// </summary>
    public int GetAttr(ReadOnlySpan<byte> path, ref stat stat, FuseFileInfoRef fiRef)
    {
        var pathStr = pathToString(path);
        Log.Trace("GetAttr: {Path}", pathStr);
        if (!TryGetNode(pathStr, out var node))
        {
            Log.Trace("GetAttr: {Path} not found", pathStr);
            return -LibC.ENOENT;
        }

        stat.st_mode = node.IsDir
            ? LibC.S_IFDIR | (mode_t)493  /* 0755 */
            : LibC.S_IFREG | (mode_t)511; /* 0777 */
        stat.st_ino = (ino_t)node.NodeId;
        // Timestamps are stored in seconds and converted with fromSeconds into the timespec
        // fields.
        stat.st_nlink = (nlink_t)node.LinkCount;
        stat.st_size = node.Size;
        stat.st_atim = fromSeconds(node.AccessTime);
        stat.st_mtim = fromSeconds(node.ModificationTime);
        stat.st_ctim = fromSeconds(node.ChangeTime);
        return LibC.F_OK;
    }

    /// <summary>
    /// Ownership cannot be changed; every call returns ENOSYS.
    /// </summary>
    public int Chown(ReadOnlySpan<byte> path, uint uid, uint gid, FuseFileInfoRef fiRef)
    {
        Log.Trace("Chown: {Path}", path.ToString());
        return -LibC.ENOSYS;
    }

    public int Open(ReadOnlySpan<byte> path, ref FuseFileInfo fi)
    {
        var pathStr = pathToString(path);
        Log.Debug("Open: {Path}", pathStr);
        // Unknown paths fail before a handle is allocated.
        if (!pathExists(pathStr))
            return -LibC.ENOENT;

        // One handle value serves every backing dictionary. An O_RDWR open can hold both a read
        // stream and a write stream under the same handle.
        var handle = allocateFileHandle();

        /* Lock-cache path: backed by a regular file in the temporary directory,
         * not by a tape. Open the cache file directly for reading and writing. */
        if (isLockPath(pathStr))
        {
            var lockCachePath = this.lockCachePath(pathStr);
            // A tree entry whose cache file has disappeared is removed from the tree, so later
            // lookups fail with ENOENT as well.
            if (!File.Exists(lockCachePath))
            {
                Log.Warn("[Open:ENOENT] stale lock-cache entry {Path} (cache file {Cache} missing); removing from tree", pathStr, lockCachePath);
                _fileSystemTree.TryDelete(pathStr, out _);
                return -LibC.ENOENT;
            }
            try
            {
                // FileShare.ReadWrite lets several handles hold the same lock file open at once.
                var stream = new FileStream(lockCachePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                if (!_lockStreams.TryAdd(handle, stream))
                {
                    Log.Error("[Open:EIO] Lock stream slot {Handle} already in use for {Path}", handle, pathStr);
                    stream.Dispose();
                    return -LibC.EIO;
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "[Open:EIO] Failed to open lock cache file for {Path}", pathStr);
                return -LibC.EIO;
            }
            fi.fh = handle;
            return 0;
        }

        /* Directories cannot be opened as files. */
        if (!TryGetNode(pathStr, out var node) || node.IsDir)
            return -LibC.ENOENT;

        // O_ACCMODE isolates the access mode bits. O_RDWR sets both needsRead and needsWrite.
        var accessType = fi.flags & LibC.O_ACCMODE;
        var needsRead = accessType == LibC.O_RDONLY || accessType == LibC.O_RDWR;
        var needsWrite = accessType == LibC.O_WRONLY || accessType == LibC.O_RDWR;

        /* Refuse files whose tape is offline. */
        if ((needsRead && refuseOfflineNode("Open", pathStr, in node)) ||
            (needsWrite && refuseOfflineSupersede("Open", pathStr, in node)))
            return -LibC.EIO;

        /* Probe the content cache before selecting a tape: a precached read
         * is served without touching a drive. */
        byte[]? cachedBytes = null;
        // Only read-only opens use a cache. The order is in-memory bytes first, then the data
        // cache, then tape, so an O_RDWR open always goes to tape and the write stream.
        if (accessType == LibC.O_RDONLY)
        {
            cachedBytes = readThroughContentCache(pathStr, node);
            if (cachedBytes != null)
            {
                if (!_cachedReads.TryAdd(handle, cachedBytes))
                {
                    Log.Error("[Open:EIO] Cached-read slot {Handle} already in use for {Path}", handle, pathStr);
                    return -LibC.EIO;
                }
                fi.fh = handle;
                Log.Debug("Open: {Path} -> handle={Handle} (metadata cache, {Size} bytes)", pathStr, handle, cachedBytes.Length);
                return 0;
            }
        }

        /* Before selecting a tape, serve the file from the data cache if it
         * holds it. */
        if (accessType == LibC.O_RDONLY)
        {
            var dataCacheStream = openFromDataCache(pathStr, node);
            if (dataCacheStream != null)
            {
                if (!_dataCacheStreams.TryAdd(handle, dataCacheStream))
                {
                    Log.Error("[Open:EIO] Data-cache slot {Handle} already in use for {Path}", handle, pathStr);
                    dataCacheStream.Dispose();
                    return -LibC.EIO;
                }

                fi.fh = handle;
                Log.Debug("Open: {Path} -> handle={Handle} (data cache)", pathStr, handle);
                return 0;
            }
        }

        ReadStream? readStream = null;
        if (needsRead)
        {
            /* A node without a tape has no content to read: answer ENOENT
             * instead of selecting a tape. */
            if (accessType == LibC.O_RDONLY && node.TapeId == 0)
                return -LibC.ENOENT;

            if (node.TapeId != 0)
            {
                /* Translate the node into its tape path */
                if (!_nodeToPath.TryGetValue(node.NodeId, out var tapePath))
                {
                    Log.Error("[Open:EIO] Unable to translate node to tape path: {NodeId} ({Path})", node.NodeId, pathStr);
                    return -LibC.EIO;
                }

                try
                {
                    // Construction errors, such as a missing local path, become EIO, and no handle
                    // is stored.
                    readStream = new ReadStream(pathStr, tapePath, _temporaryDirectory.FullName, this, WritePartThresholdBytes);
                }
                catch (Exception e)
                {
                    Log.Error(e, "[Open:EIO] ReadStream construction failed for {Path} (tapePath={TapePath}, nodeId={NodeId}, tapeId={TapeId}, partial={Partial})",
                        pathStr, tapePath, node.NodeId, node.TapeId, node.IsPartialFileDescriptor);
                    return -LibC.EIO;
                }

                if (!_readStreams.TryAdd(handle, readStream))
                {
                    Log.Error("[Open:EIO] ReadStream slot {Handle} already in use for {Path}", handle, pathStr);
                    readStream.Dispose();
                    return -LibC.EIO;
                }
            }
        }

        // Runs only after any read stream is registered. A failure below removes and disposes that
        // read stream, so no handle is left half open.
        if (needsWrite)
        {
            WriteStream writeStream;
            try
            {
                /* The stream is bound to the existing node. */
                writeStream = new WriteStream(pathStr, _temporaryDirectory.FullName, this, WritePartThresholdBytes)
                {
                    NodeId = node.NodeId
                };
            }
            catch (Exception e)
            {
                Log.Error(e, "[Open:EIO] WriteStream construction failed for {Path} (flags=0x{Flags:X})", pathStr, fi.flags);
                if (readStream != null && _readStreams.TryRemove(handle, out _))
                    readStream.Dispose();
                return -LibC.EIO;
            }

            if (!_writeStreams.TryAdd(handle, writeStream))
            {
                Log.Error("[Open:EIO] WriteStream slot {Handle} already in use for {Path}", handle, pathStr);
                // Open is a synchronous FUSE callback, so the asynchronous dispose is waited on
                // here.
                writeStream.DisposeAsync().AsTask().GetAwaiter().GetResult();
                if (readStream != null && _readStreams.TryRemove(handle, out _))
                    readStream.Dispose();
                return -LibC.EIO;
            }
        }

        // fi.fh is set only on success. Every error path returns before any handle reaches the
        // caller.
        fi.fh = handle;
        Log.Debug("Open: {Path} -> handle={Handle} (flags=0x{Flags:X}, read={Read}, write={Write}, tapeId={TapeId})",
            pathStr, handle, fi.flags, readStream != null, needsWrite, node.TapeId);
        return 0;
    }
}
