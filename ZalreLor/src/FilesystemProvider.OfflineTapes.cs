/*
 * Keeps files on tapes that are out of the library listed in the mounted tree, and reports on
 * every known tape. registerOfflineTapes turns cached inventories of absent tapes into offline
 * tape entries with new ids and registers their descriptors, so their files stay visible.
 * tryGetOfflineLabel then drives the helpers that refuse file operations, library tasks and
 * replacements which would need such a tape. GetTapeOverview joins tree counts, drive occupancy,
 * offline details and the library label snapshot into one row per tape. Other members apply
 * performance settings to both caches, record on-tape start positions after writes and during
 * scans, and read one group of small metadata files into the content cache in the background after
 * a cache miss. Additions to _tapes and walks over it take lock(_tapes), and the read-ahead
 * bookkeeping takes _prefetchLock.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using NLog;
using ZoneTree;

using ZoneTree.Options;
using Tmds.Fuse;
using Tmds.Linux;
using ZalreLor.Cache;
using ZalreLor.Copies;
using ZalreLor.Library;
using ZalreLor.Scheduling;
using ZalreLor.Setup;
using ZalreLor.Streams;


namespace ZalreLor
{
    public partial class FilesystemProvider : IFilesystemProvider, IFuseFileSystem, IDisposable
    {
        #region FileSystemOperations

        /// <summary>
        /// Builds the set of labels held by the library from the given slots, leaving out empty
        /// slots, slots without a label and special tapes. It then walks the cached inventories in
        /// ordinal label order, and gives each tape that is neither in that set nor already a tape
        /// entry an offline entry with its cached files. Because of that order, ids follow the
        /// labels: with existing ids 1 to 3 and cached offline labels "B" and "A", tape "A" gets id
        /// 4 and tape "B" gets id 5.
        /// </summary>
        private void registerOfflineTapes(IReadOnlyCollection<ISlot> slots)
        {
            // Offline details are rebuilt from scratch on every call, so details for ids that are
            // not registered again here disappear.
            _offlineDetails.Clear();
            HashSet<string> loaded = new(StringComparer.Ordinal);
            foreach (ISlot slot in slots)
                if (!slot.IsEmpty && !string.IsNullOrEmpty(slot.Label)
                    && slot is not LibrarySlot { IsSpecialTape: true })
                    loaded.Add(slot.Label);
            // Fresh snapshot of the labels the library holds right now.
            _libraryLabels = loaded.OrderBy(l => l, StringComparer.Ordinal).ToArray();

            int registered = 0;
            foreach (CachedTapeInventory cached in _inventoryCache.Snapshot().OrderBy(c => c.Label, StringComparer.Ordinal))
            {
                // A cached label that sits in a library slot now is never made into an offline
                // entry, even if its cached data is older than the tape.
                if (string.IsNullOrEmpty(cached.Label) || loaded.Contains(cached.Label)) continue;
                lock (_tapes)
                {
                    // Any existing entry with the same label, online or offline, prevents a second
                    // entry, so a repeated call does not duplicate offline tapes.
                    if (_tapes.Values.Any(t => t.Slot?.Label == cached.Label)) continue;   // already online
                }

                List<(string basename, FileDescriptor descriptor)> files = new(cached.Basenames.Count);
                // Each cached basename ends up in exactly one bucket: tombstoned, missing, or
                // listed. Unverified files are listed and also counted, so unverified never
                // exceeds files.Count.
                int unverified = 0, missing = 0, tombstonesSkipped = 0;
                foreach (string basename in cached.Basenames)
                {
                    // tombstoned copies are not shown
                    if (_tombstones.Contains(basename)) { tombstonesSkipped++; continue; }

                    FileDescriptor descriptor = _fileDescriptorStore.GetEntry(basename);
                    // Without a stored descriptor the file cannot be placed in the tree, so it is
                    // only counted and stays out of the listing.
                    if (descriptor == null) { missing++; continue; }
                    if (!descriptor.TapeVerified) unverified++;
                    files.Add((basename, descriptor));
                }

                uint tapeId;
                lock (_tapes)
                {
                    // New id is the highest existing key plus one, or 1 when _tapes is empty
                    // because of DefaultIfEmpty(0u). The id is computed and added under the same
                    // lock, so two callers holding lock(_tapes) cannot pick the same id.
                    tapeId = (_tapes.Keys.DefaultIfEmpty(0u).Max()) + 1;
                    // The offline entry gets a slot with Id -1 and IsEmpty true that only carries
                    // the label. tryGetOfflineLabel reads the label from it, and GetTapeOverview
                    // reports no SlotId for offline tapes.
                    TapeInventoryInfo offline = new TapeInventoryInfo(tapeId, new LibrarySlot
                    {
                        Id = -1,
                        Label = cached.Label,
                        IsEmpty = true
                    })
                    {
                        // Space figures and the read-only flag come from the cached scan, because
                        // the tape itself cannot be queried while it is out of the library.
                        FreeSpace = cached.FreeSpace,
                        TotalSpace = cached.TotalSpace,
                        IsReadOnly = cached.IsReadOnly,
                        IsOffline = true
                    };
                    _tapes.TryAdd(tapeId, offline);
                }

                // Descriptors are registered outside the lock, after the entry exists, using the
                // id just assigned.
                foreach ((string basename, FileDescriptor descriptor) in files)
                    registerDescriptorOnStartup(descriptor, basename, tapeId);

                // Keyed by the new id. GetTapeOverview reads these details to fill the unverified
                // and missing counts and the scan time of offline rows.
                _offlineDetails[tapeId] = new OfflineTapeDetails(files.Count, unverified, missing,
                                                                 tombstonesSkipped, cached.ScannedAtUnix);
                registered++;
                Log.Warn("StartAsync[offline]: tape {Label} is not in the library — its {Count} files stay visible but reading, deleting or renaming them fails until it is inserted and the library reloaded (tapeId={TapeId})",
                         cached.Label, files.Count, tapeId);
                if (unverified > 0 || missing > 0)
                    Log.Warn("StartAsync[offline]: tape {Label} has {Unverified} descriptors not verified against tape and {Missing} missing — they cannot be rescanned while it is offline; the tape is rescanned automatically once it is back",
                             cached.Label, unverified, missing);
            }

            if (registered > 0) Log.Warn("StartAsync: {Count} known tapes are offline (not in the library)", registered);
        }

        // Is this tape known to be offline right now? Gives its label.
        private bool tryGetOfflineLabel(uint tapeId, out string label)
        {
            // Ids 0 and uint.MaxValue are never treated as offline; the tree walks below skip the
            // same two ids. Without a slot, the label falls back to the id's decimal text, e.g.
            // "7".
            if (tapeId != 0 && tapeId != uint.MaxValue && _tapes.TryGetValue(tapeId, out TapeInventoryInfo tape) && tape.IsOffline)
            {
                label = tape.Slot?.Label ?? tapeId.ToString();
                return true;
            }
            label = "";
            return false;
        }

        // Reject library work items aimed at an offline tape.
        private Exception rejectTaskForOfflineTape(ReadWriteTask task)
        {
            // Null means the task's tape is not offline and the task may go ahead; otherwise the
            // caller gets a TapeOfflineException carrying the label.
            if (!tryGetOfflineLabel(task.TapeId, out string label)) return null;
            Log.Warn("{Action} of {Path} refused: tape {Label} is offline — insert it into the library and reload",
                     task.Action, task.Path, label);
            return new TapeOfflineException(label);
        }

        // A file that lives on an offline tape is refused (EIO).
        private bool refuseOfflineNode(string operation, string path, in FileNode node)
        {
            // Directories are never refused, only file nodes whose own TapeId is offline. True
            // tells the caller to fail the operation with EIO.
            if (node.IsDir || !tryGetOfflineLabel(node.TapeId, out string label)) return false;
            Log.Error("[{Operation}:EIO] {Path}: tape {Label} is offline — insert it into the library and reload",
                      operation, path, label);
            return true;
        }

        private bool refuseOfflineSupersede(string operation, string path, in FileNode node)
        {
            // Narrower than refuseOfflineNode: only multi-part descriptor nodes on an offline tape
            // are refused here. An ordinary file on an offline tape returns false.
            if (node.IsDir || !node.IsPartialFileDescriptor || !tryGetOfflineLabel(node.TapeId, out string label))
                return false;
            Log.Error("[{Operation}:EIO] {Path}: multi-part file whose descriptor is on offline tape {Label} — its parts can't be listed without the tape; insert it into the library and reload",
                      operation, path, label);
            return true;
        }

        // Replacement of a file whose existing copy is on an offline tape: the stale offline
        // copy is recorded as a tombstone.
        private bool tombstoneOfflineCopy(string operation, string path, string basename, uint tapeId)
        {
            // Returns false and records nothing when the tape is online. The tombstone key is only
            // the file-name part of basename, mapped to the tape label.
            if (!tryGetOfflineLabel(tapeId, out string label)) return false;
            _tombstones.Add(Path.GetFileName(basename), label);
            Log.Info("{Operation}: {Path} superseded its copy {Basename} on offline tape {Label} — tombstoned; the bytes stay on tape until it is reclaimed",
                     operation, path, basename, label);
            return true;
        }

        // Label of the offline tape that holds any part
        private string offlinePartLabel(IEnumerable<PartInfo> parts)
        {
            // Returns the label of the first part, in enumeration order, that is found on an
            // offline tape, or null when none is. Example: parts on tape 2 (online) and tape 5
            // (offline, label "X") give "X".
            foreach (PartInfo p in parts)
            {
                // the part's path resolves its tape; the part's own tape ID is the fallback
                uint tapeId;
                if (TryGetNode(p.Path, out FileNode node))
                    tapeId = node.TapeId;
                else
                    tapeId = p.TapeId;
                if (tryGetOfflineLabel(tapeId, out string label)) return label;
            }
            return null;
        }

        // Labels of the tapes currently offline.
        public IReadOnlySet<string> GetOfflineTapeLabels()
        {
            // Offline entries without a label are left out. The set compares ordinally, so lookups
            // are case-sensitive.
            lock (_tapes)
                return _tapes.Values
                             .Where(t => t.IsOffline && !string.IsNullOrEmpty(t.Slot?.Label))
                             .Select(t => t.Slot.Label)
                             .ToHashSet(StringComparer.Ordinal);
        }

        // One row per known tape for the tape overview, sorted by label, followed by the
        // library labels without a tape entry. File counts and byte sizes come from the tree
        // (no tape access).
        public IReadOnlyList<TapeOverview> GetTapeOverview()
        {
            // One pass over the whole tree fills per-tape totals; tapes with no nodes fall back to
            // the default (0, 0, 0) when rows are built.
            Dictionary<uint, (long Files, long Tombstones, long Bytes)> perTape = new();
            using (IZoneTreeIterator<string, FileNode> it = _fileSystemTree.CreateIterator())
                while (it.Next())
                {
                    FileNode node = it.CurrentValue;
                    if (node.IsDir || node.TapeId == 0 || node.TapeId == uint.MaxValue) continue;
                    // Leading slashes are trimmed, so both "/virtual_tape_directory/a" and
                    // "virtual_tape_directory/a" count as tombstones and not as files.
                    bool tombstone = it.CurrentKey.TrimStart('/').StartsWith("virtual_tape_directory/", StringComparison.Ordinal);
                    (long files, long tombstones, long bytes) = perTape.GetValueOrDefault(node.TapeId);
                    if (tombstone) tombstones++; else files++;
                    // descriptors of multi-part files don't add their size
                    if (!node.IsPartialFileDescriptor) bytes += Math.Max(0L, node.Size);
                    perTape[node.TapeId] = (files, tombstones, bytes);
                }

            // Drives holding a tape (empty drive slots have Tape == null)
            Dictionary<uint, int> driveByTapeId = new();
            // Maps a tape id to the drive holding it; if two drives report the same tape id, the
            // one later in _drives wins.
            lock (_drives)
                foreach (DriveSlot drive in _drives)
                    if (drive.Tape is { } tape)
                        driveByTapeId[tape.Id] = drive.Id;

            TapeInventoryInfo[] ordered;
            // Copied under the lock so the row loop below runs without holding it. Entries with no
            // slot have a null label and sort first in ordinal order.
            lock (_tapes)
                ordered = _tapes.Values.OrderBy(t => t.Slot?.Label, StringComparer.Ordinal).ToArray();

            List<TapeOverview> overview = new(ordered.Length);
            foreach (TapeInventoryInfo info in ordered)
            {
                string label = info.Slot?.Label ?? "";
                (long files, long tombstones, long bytes) = perTape.GetValueOrDefault(info.Id);
                OfflineTapeDetails offline = info.IsOffline
                    ? _offlineDetails.GetValueOrDefault(info.Id)
                    : null;
                // Status precedence is offline, then draining, then read-only, so an offline
                // read-only tape shows "offline".
                string status = info.IsOffline ? TapeStates.Offline
                              : info.IsDraining ? TapeStates.Draining
                              : info.IsReadOnly ? TapeStates.ReadOnly
                              : TapeStates.Online;
                // Offline rows take their scan time from _offlineDetails; other rows, and offline
                // rows without details, fall back to the inventory cache.
                long? scannedAtUnix = offline?.ScannedAtUnix;
                if (scannedAtUnix is null && !string.IsNullOrEmpty(label))
                {
                    // online tapes show the time of their last completed scan (the offline
                    // cache doubles as the scan-result cache); failure here only drops the
                    // display value
                    try { scannedAtUnix = _inventoryCache.Get(label)?.ScannedAtUnix; }
                    catch (Exception ex) { Log.Debug(ex, "GetTapeOverview: cache lookup for {Label} failed", label); }
                }
                overview.Add(new TapeOverview(
                    Label: label,
                    TapeId: info.Id,
                    State: status,
                    IsOffline: info.IsOffline,
                    IsDraining: info.IsDraining,
                    IsReadOnly: info.IsReadOnly,
                    IsLoaded: info.IsLoaded,
                    SlotId: info.IsOffline ? null : info.Slot?.Id,
                    DriveId: driveByTapeId.TryGetValue(info.Id, out int drive) ? drive : null,
                    TotalBytes: info.TotalSpace,
                    FreeBytes: info.FreeSpace,
                    Files: files,
                    LiveBytes: bytes,
                    Parts: tombstones,
                    UnverifiedDescriptors: offline?.UnverifiedDescriptors,
                    MissingDescriptors: offline?.MissingDescriptors,
                    CanRescan: !info.IsOffline,
                    ScannedAtUnix: scannedAtUnix));
            }

            // Labels in the library that no tape entry covers: listed as unavailable.
            HashSet<string> known = ordered.Select(t => t.Slot?.Label ?? "").ToHashSet(StringComparer.Ordinal);
            // Labels of all tape entries, offline ones included, are matched against the snapshot
            // taken by the last registerOfflineTapes call. A library label with no entry gets a
            // row with TapeId 0, status "unavailable" and zero counts.
            foreach (string label in _libraryLabels)
            {
                if (known.Contains(label)) continue;
                overview.Add(new TapeOverview(
                    Label: label,
                    TapeId: 0,
                    State: TapeStates.Unavailable,
                    IsOffline: false,
                    IsDraining: false,
                    IsReadOnly: false,
                    IsLoaded: false,
                    SlotId: null,
                    DriveId: null,
                    TotalBytes: 0,
                    FreeBytes: 0,
                    Files: 0,
                    LiveBytes: 0,
                    Parts: 0,
                    UnverifiedDescriptors: null,
                    MissingDescriptors: null,
                    CanRescan: true,
                    ScannedAtUnix: null));
            }

            return overview;
        }

        // Application settings reloaded: keep the settings snapshot plus WritePartThresholdBytes
        // and repoint the caches at the new budgets/extensions.
        public void ApplyPerformanceSettings(PerformanceSettings settings)
        {
            // A null argument throws before any field changes. The fields below are then assigned
            // one by one.
            ArgumentNullException.ThrowIfNull(settings);
            _performance = settings;
            WritePartThresholdBytes = settings.PartSizeBytes;
            // Both caches take CacheMinFreeDiskBytes; only the content cache also takes
            // MetadataCacheSettings.
            _contentCache.MaxTotalBytes = settings.MetadataCacheBytes;
            _contentCache.Extensions = settings.MetadataCacheExtensions;
            _contentCache.CacheSettings = settings.MetadataCacheSettings;
            _contentCache.MaxFileBytes = settings.MetadataCacheMaxFileBytes;
            _contentCache.MinFreeDiskBytes = settings.CacheMinFreeDiskBytes;
            _dataCache.MaxTotalBytes = settings.DataCacheBytes;
            _dataCache.MaxFileBytes = settings.DataCacheMaxFileBytes;
            _dataCache.Extensions = settings.DataCacheExtensions;
            _dataCache.MinFreeDiskBytes = settings.CacheMinFreeDiskBytes;
        }

        /// <summary>
        /// Setting this replaces _performance with a copy made by "with". The previous settings
        /// object keeps its own value, and all other settings fields carry over unchanged.
        /// </summary>
        internal bool ReadOnlyScan
        {
            get => _performance.ReadOnlyScan;
            set => _performance = _performance with { ReadOnlyScan = value };
        }

        // Recorded start position of the file a read task targets (null for non-read tasks).
        private TapePosition? resolveReadPosition(ReadWriteTask task)
        {
            // Only read tasks with a path get a position. The lookup key is the file name of the
            // task path, the same basename the descriptor store is keyed by.
            if (task.Action != EActionType.Read || string.IsNullOrEmpty(task.Path)) return null;
            string tapeBasename = Path.GetFileName(task.Path);
            FileDescriptor entry = _fileDescriptorStore.GetEntry(tapeBasename);
            // A missing descriptor and a descriptor with no recorded position both give null.
            return entry?.GetStartPosition();
        }

        // Capture the freshly written file's on-tape start position (ltfs.startblock EA).
        private void captureStartPositionAfterWrite(string dataFilePath, FileDescriptor descriptor)
        {
            // The result, null included, is handed to the descriptor. The two counters record
            // found and missing positions for GetPerformanceSnapshot.
            TapePosition? position = new LtfsStartBlockReader().TryRead(dataFilePath);
            descriptor.SetStartPosition(position);
            if (position.HasValue) Interlocked.Increment(ref _startBlocksCapturedOnWrite);
            else Interlocked.Increment(ref _startBlocksMissingOnWrite);
        }

        // Scan pass: record each file's start position from its ltfs.startblock EA.
        // Idempotent — already-recorded files are skipped.
        private void recordStartPositionsOnScan(string mountPath, IEnumerable<string> basenames, string label)
        {
            // One reader serves the whole pass, so once its Unsupported flag is set, the loop
            // stops instead of trying every remaining file.
            LtfsStartBlockReader reader = new();
            int recorded = 0;
            foreach (string basename in basenames)
            {
                if (reader.Unsupported) break;
                FileDescriptor descriptor = _fileDescriptorStore.GetEntry(basename);
                // Files without a descriptor, or with a position already recorded, cost no
                // attribute read.
                if (descriptor is null || descriptor.GetStartPosition().HasValue) continue;
                // A file counts as recorded only when the reader returns a position and the store
                // accepts it.
                if (reader.TryRead(Path.Combine(mountPath, basename)) is { } position
                    && _fileDescriptorStore.SetStartPosition(basename, position))
                    recorded++;
            }
            Interlocked.Add(ref _startBlocksRecordedOnScan, recorded);
            if (reader.Unsupported)
                Log.Info("StartAsync[scan]: tape {Label} exposes no ltfs.startblock EA — its reads stay in FIFO order", label);
            else if (recorded > 0)
                Log.Info("StartAsync[scan]: tape {Label} — recorded the start block of {Count} files", label, recorded);
        }

        // statvfs-equivalent view of a tape's mount: the tape's own writability accounting when
        // the mount reports it, statfs otherwise. ReadOnly is set when the tape is not writable.
        private (bool Success, ulong FreeSpace, ulong TotalSpace, double SpaceUsage, bool ReadOnly) scanFilesystemInfo(ScanMount mount)
        {
            (bool Success, ulong FreeSpace, ulong TotalSpace, double SpaceUsage, bool ReadOnly) statfs = LinuxFilesystemInfo.GetFilesystemInfo(mount.MountPath);
            // Read-only and read-write scan mounts are counted for GetPerformanceSnapshot,
            // including mounts whose writability is unknown.
            if (mount.ReadOnlyMount) Interlocked.Increment(ref _scanMountsReadOnly);
            else Interlocked.Increment(ref _scanMountsReadWrite);
            TapeWritability writability = mount.Writability;
            if (writability is null) return statfs;   // writability unknown: keep statfs accounting
            // A positive writability total wins over the statfs total, and free space is capped at
            // the total. Example: writability total 0 and available 900, with a statfs total of
            // 800, give total 800, free 800 and a fourth value of 100.0. When both totals are 0,
            // free stays at the available bytes and the fourth value is 0.0.
            ulong total = writability.TotalBytes > 0 ? writability.TotalBytes : statfs.TotalSpace;
            ulong free = Math.Min(writability.AvailableBytes, total > 0 ? total : writability.AvailableBytes);
            return (true, free, total, total > 0 ? (double)free / total * 100.0 : 0.0,
                    !writability.IsWritable);
        }

        #endregion FileSystemOperations

        #region CopyFileSystemOperations
        // Test/diagnostic hook: start position recorded for a logical path (null when none was recorded).
        internal TapePosition? GetRecordedStartPosition(string path)
        {
            // Null when the path is unknown, has no tape path, or its descriptor has no recorded
            // position.
            if (!TryGetNode(path, out FileNode node) || !TryGetTapePath(node.NodeId, out string tapePath)) return null;
            return _fileDescriptorStore.GetEntry(Path.GetFileName(tapePath))?.GetStartPosition();
        }

        internal string GetTapeLabelOf(string path)
        {
            // Null for an unknown path or a tape id missing from _tapes. For an offline tape this
            // returns the label kept on its placeholder slot.
            if (!TryGetNode(path, out FileNode node) || !_tapes.TryGetValue(node.TapeId, out TapeInventoryInfo tape)) return null;
            return tape.Slot?.Label;
        }
        #endregion

        #region Write Buffer Operations
        /// <summary>
        /// Exact ordinal match with ==; null when no entry has that label.
        /// </summary>
        internal TapeInventoryInfo GetTapeByLabel(string label)
        {
            lock (_tapes)
                return _tapes.Values.FirstOrDefault(t => t.Slot?.Label == label);
        }

        // Current performance settings and scheduler/start-block counters for diagnostics.
        public PerformanceSnapshot GetPerformanceSnapshot()
        {
            // Elevator statistics from the work queue are combined with the current settings and
            // counters. The 64-bit counters are read with Interlocked.Read, so each value is read
            // whole.
            TapeWorkQueue.ElevatorStats elevator = _taskQueue.GetElevatorStats();
            return new PerformanceSnapshot(
                WritePartThresholdBytes,
                _performance.ReadOnlyScan,
                _performance.LtfsSyncType,
                elevator.PositionedReads,
                elevator.UnpositionedReads,
                elevator.Reordered,
                Interlocked.Read(ref _startBlocksCapturedOnWrite),
                Interlocked.Read(ref _startBlocksMissingOnWrite),
                Interlocked.Read(ref _startBlocksRecordedOnScan),
                Interlocked.Read(ref _scanMountsReadOnly),
                Interlocked.Read(ref _scanMountsReadWrite));
        }

        // Test/diagnostic hook: metadata read-ahead activity.
        public long PrefetchedFiles => Interlocked.Read(ref _prefetchedFiles);
        /// <summary>
        /// Number of read-ahead groups currently running.
        /// </summary>
        internal int PrefetchRunsInProgress { get { lock (_prefetchLock) return _prefetchRunning.Count; } }

        // ---- Metadata read-ahead (tape -> metadata cache) ------------------------------------
        // Copy files group by their creator id, settings files form the "settings" group.
        private static string prefetchGroup(string logicalPath)
        {
            // Parsed resource names form a creator group only when their extension is a copy-file
            // extension. Parsed names with any other extension return null without the settings
            // check. Names that do not parse fall into "settings" when they are settings files,
            // and otherwise get no read-ahead.
            if (StorageResourceName.TryParse(Path.GetFileName(logicalPath), out StorageResourceName name))
                return CopyFileExtensions.Contains(name.Extension) ? "creator:" + name.CreatorId : null;
            return MetadataContentCache.IsSettingsFile(logicalPath) ? "settings" : null;
        }

        /// <summary>
        /// Called after a cache miss. Paths that belong to no group start nothing.
        /// </summary>
        private void startPrefetch(string missedPath)
        {
            string group = prefetchGroup(missedPath);
            if (group is null) return;
            DateTime now = DateTime.UtcNow;
            lock (_prefetchLock)
            {
                // A group is skipped while its run is active, or when its last start lies within
                // PrefetchCooldown of now. Repeated misses in one group therefore start at most
                // one run per cooldown period.
                if (_prefetchRunning.Contains(group)
                    || (_prefetchStarted.TryGetValue(group, out DateTime started) && now - started < PrefetchCooldown))
                    return;
                // The start time and the running mark are both set inside the lock before the task
                // starts, so concurrent misses cannot launch a second run. runPrefetchAsync
                // removes the mark in its finally block.
                _prefetchStarted[group] = now;
                _prefetchRunning.Add(group);
            }
            // The task is not awaited. runPrefetchAsync handles its own exceptions and stops on
            // the service's cancellation token.
            _ = Task.Run(() => runPrefetchAsync(group, _cts.Token));
        }

        private List<PrefetchFile> prefetchCandidates(string group)
        {
            List<PrefetchFile> files = new();
            List<(string Path, FileNode Node)> snapshot = new();
            // The tree is copied to a list first, so the cache and dictionary checks below run
            // after the iterator is disposed.
            using (IZoneTreeIterator<string, FileNode> it = _fileSystemTree.CreateIterator())
                while (it.Next())
                    snapshot.Add((it.CurrentKey, it.CurrentValue));
            foreach ((string path, FileNode node) in snapshot)
            {
                // Only live single-part files on a real tape, outside lock paths, that belong to
                // the requested group qualify.
                if (node.IsDir || node.IsDeleted || node.IsPartialFileDescriptor
                    || node.TapeId == 0 || node.TapeId == uint.MaxValue
                    || isLockPath(path) || prefetchGroup(path) != group) continue;
                if (!_contentCache.IsCacheable(path, node.Size)) continue;
                if (tryGetOfflineLabel(node.TapeId, out _)) continue;   // can't read it without the tape
                if (!_nodeToPath.TryGetValue(node.NodeId, out string tapePath)) continue;
                string basename = Path.GetFileName(tapePath);
                // The content cache is keyed by the tape basename, not by the logical path.
                if (_contentCache.Contains(basename)) continue;   // already cached
                files.Add(new PrefetchFile(path, node.TapeId, basename, node.Size));
            }
            return files;
        }

        // Candidates are grouped by tape, each group in timestamp order; tapes are read in
        // parallel.
        private async Task runPrefetchAsync(string group, CancellationToken ct)
        {
            try
            {
                // Files whose basename yields no timestamp sort last in their tape's list
                // (long.MaxValue).
                List<List<PrefetchFile>> byTape = prefetchCandidates(group)
                    .GroupBy(f => f.TapeId)
                    .Select(g => g.OrderBy(f => TapeReadOrder.TryParseTimestamp(f.Basename) ?? long.MaxValue).ToList())
                    .ToList();
                // An empty candidate list ends the run without logging; the finally block still
                // clears the running mark.
                int total = byTape.Sum(g => g.Count);
                if (total == 0) return;
                Log.Info("Metadata read-ahead ({Group}): {Count} uncached files on {Tapes} tapes", group, total, byTape.Count);
                int stored = 0;
                // drive count minus one, at least one
                await Parallel.ForEachAsync(
                    byTape,
                    new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, driveCount() - 1), CancellationToken = ct },
                    async (files, token) =>
                    {
                        foreach (PrefetchFile file in files)
                        {
                            // re-verify: a file deleted or re-written on tape since the candidate
                            // snapshot must not be cached under its old path.
                            if (!TryGetNode(file.Path, out FileNode node) || node.TapeId != file.TapeId ||
                                !_nodeToPath.TryGetValue(node.NodeId, out string tapePath) ||
                                Path.GetFileName(tapePath) != file.Basename) continue;
                            // Checked again because another reader may have cached the file since
                            // the candidate snapshot.
                            if (_contentCache.Contains(file.Basename)) continue;
                            try
                            {
                                byte[] content = await readTapeFileAsync(file.TapeId, file.Basename, token, yieldsDrive: true);
                                // Content is stored only when its length equals the node size and
                                // Put accepts it. The descriptor's Sha256 is passed along, or null
                                // when the store has no descriptor.
                                if (content.Length == node.Size
                                    && _contentCache.Put(file.Basename, content,
                                        _fileDescriptorStore.GetEntry(file.Basename)?.Sha256))
                                {
                                    Interlocked.Increment(ref stored);
                                    Interlocked.Increment(ref _prefetchedFiles);
                                }
                            }
                            catch (Exception ex) when (ex is not OperationCanceledException)
                            {
                                // A failed file is logged and skipped so the rest of its tape
                                // continues; cancellation is not caught here and ends the run
                                // through the outer handler.
                                Log.Warn(ex, "Metadata read-ahead ({Group}): {Path} could not be read", group, file.Path);
                            }
                        }
                    });
                Log.Info("Metadata read-ahead ({Group}): {Stored}/{Count} files cached", group, stored, total);
            }
            catch (OperationCanceledException) { /* shutdown */ }
            catch (Exception ex)
            {
                Log.Warn(ex, "Metadata read-ahead ({Group}) failed", group);
            }
            finally
            {
                // Always cleared, so a failed or cancelled run does not block its group. The start
                // time stays, so the cooldown still applies.
                lock (_prefetchLock) _prefetchRunning.Remove(group);
            }
        }

        // Snapshot of the files on tapes with their descriptors (a stand-in built from the node
        // where the store has none). Optionally restricted to one tape.
        private List<LiveTapeFile> collectLiveFiles(uint? onlyTapeId = null)
        {
            // Walks the whole tree and keeps file nodes on a real tape (and on onlyTapeId when
            // given) that have a tape path.
            List<LiveTapeFile> files = new();
            using (IZoneTreeIterator<string, FileNode> it = _fileSystemTree.CreateIterator())
                while (it.Next())
                {
                    FileNode node = it.CurrentValue;
                    if (node.IsDir || node.TapeId == 0 || node.TapeId == uint.MaxValue) continue;
                    if (onlyTapeId.HasValue && node.TapeId != onlyTapeId.Value) continue;
                    if (!_nodeToPath.TryGetValue(node.NodeId, out string tapePath)) continue;
                    string basename = Path.GetFileName(tapePath);
                    // When the store has no descriptor, one is built from the node: its Path is
                    // the logical path and a negative size becomes 0.
                    FileDescriptor descriptor = _fileDescriptorStore.GetEntry(basename)
                        ?? new FileDescriptor { Path = it.CurrentKey, Size = (ulong)Math.Max(0L, node.Size),
                                                ModificationTime = node.ModificationTime, AccessTime = node.AccessTime,
                                                ChangeTime = node.ChangeTime,
                                                IsPartialFileDescriptor = node.IsPartialFileDescriptor };
                    // Head is the full size for ordinary files, capped at long.MaxValue, and 0 for
                    // multi-part descriptors. Example: a 4096-byte file gives 4096, and a
                    // multi-part descriptor of any size gives 0.
                    long head = descriptor.IsPartialFileDescriptor ? 0 : (long)Math.Min(descriptor.Size, (ulong)long.MaxValue);
                    files.Add(new LiveTapeFile(it.CurrentKey, node.NodeId, node.TapeId, basename, descriptor, head));
                }
            return files;
        }

        #endregion Write Buffer Operations
    }
}
