/*
 * Serves a tape library as a FUSE filesystem. Every file and directory is a FileNode kept in
 * _fileSystemTree under its path, and new node ids come from the shared _nodeId counter. Create
 * allocates a handle and binds it to one of two things: a local cache FileStream for lock paths,
 * or a WriteStream that buffers into the temporary directory. Later Write and Flush calls find
 * that stream through fi.fh, so Create must come first on each handle. Truncate and descriptor
 * reads go to tape through runBlockingTapeTask. A staging area under the database directory holds
 * parts fetched back from tape, and planDataTarget decides which parts a file needs.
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
using NLog;
using ZoneTree;
using ZoneTree.Comparers;
using ZoneTree.Serializers;
using Tmds.Fuse;
using Tmds.Linux;
using ZalreLor.Cache;
using ZalreLor.Copies;
using ZalreLor.Streams;
using static Tmds.Linux.LibC;

namespace ZalreLor;

public partial class FilesystemProvider : IFilesystemProvider
{
    /// <summary>
    /// Loads descriptor entries from a descriptor file on tape.
    /// Returns the parsed list, or null when the tape read could not be run.
    /// </summary>
    private List<PartInfo>? loadDescriptorParts(string path, string descriptorTapePath, uint descriptorTapeId, TimeSpan timeout)
    {
        // A non-positive timeout means there is no time left, so the read is not attempted and the
        // caller gets null, the same as a run that could not start.
        if (timeout <= TimeSpan.Zero)
            return null;

        // The tape task fills this in-memory stream, so no temporary file is involved.
        var descriptorStream = new MemoryStream();
        // The task carries "Unlink" as its operation label and this call's timeout. The out
        // parameter returns the task whose result is awaited below.
        var runOutcome = runBlockingTapeTask(
            new ReadWriteTask
            {
                Action = EActionType.Read,
                Path = descriptorTapePath,
                TapeId = descriptorTapeId,
                DataStream = descriptorStream,
            },
            "Unlink",
            path,
            timeout,
            true,
            null,
            out var readTask);

        // A non-zero outcome means the task did not run, and that case returns null instead of
        // throwing.
        if (runOutcome != 0)
            return null;

        // Once the task has run, a failed read throws. This lets callers tell "could not run"
        // (null) apart from "ran and failed" (IOException).
        var readResult = readTask.GetAwaiter().GetResult();
        if (!readResult.Success)
            throw new IOException($"Failed to read descriptor at {descriptorTapePath} (tape {descriptorTapeId})");

        // The read leaves the stream positioned at its end, so it is rewound before parsing.
        descriptorStream.Seek(0, SeekOrigin.Begin);
        // A descriptor whose JSON is the literal null becomes an empty list, so null is returned
        // only when the read was not run.
        return JsonSerializer.Deserialize<List<PartInfo>>(descriptorStream) ?? new List<PartInfo>();
    }

    // ==================================================================
    //  Directory Operations
    // ==================================================================

    public int MkDir(ReadOnlySpan<byte> path, mode_t mode)
    {
        // Unlike createFileNode, this path takes no _treeLock around the existence check and the
        // insert.
        var pathStr = pathToString(path);
        Log.Debug("MkDir: {Path}", pathStr);

        if (pathExists(pathStr))
            return -LibC.EEXIST;

        // The parent is everything before the last slash: "/a/b" gives "/a", while "/a" (slash at
        // index 0) gives "/".
        var lastSep = pathStr.LastIndexOf('/');
        var parentPath = lastSep > 0 ? pathStr.Substring(0, lastSep) : "/";

        if (!TryGetNode(parentPath, out var parent) || !parent.IsDir)
            return -LibC.ENOENT;

        // Increment the target Directory's link count
        parent.LinkCount++;
        // The raised link count is kept only once the parent node is written back to the tree.
        _fileSystemTree.Upsert(parentPath, parent);

        // Add the new subdirectory Node to the tree
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // A directory starts with link count 2 and size 4096, and its id is the next value of the
        // shared counter.
        var directoryNode = new FileNode
        {
            NodeId = (ulong)Interlocked.Increment(ref _nodeId),
            LinkCount = 2, // "." + entry in parent
            IsDir = true,
            Size = 4096,
            AccessTime = now,
            ModificationTime = now,
            ChangeTime = now
        };
        _fileSystemTree.Upsert(pathStr, directoryNode);
        return 0;
    }
    
    public int Create(ReadOnlySpan<byte> path, mode_t mode, ref FuseFileInfo fi)
    {
        // The node is created first and a handle is allocated afterwards, so an error in either
        // step returns the errno before any stream is opened.
        var pathStr = pathToString(path);
        Log.Debug("Create: {Path}", pathStr);

        // A node id of 0 marks failure, and errorCode then holds the negative errno (EEXIST or
        // ENOENT).
        var nodeId = createFileNode(pathStr, 0, out var errorCode);
        if (nodeId == 0)
            return errorCode;

        var handle = allocateFileHandle();
        // Lock paths skip tape entirely; their contents live in a local cache file derived from
        // the path.
        if (isLockPath(pathStr))
        {
            FileStream cacheStream;
            try
            {
                // FileMode.Create empties any existing cache file, so a re-created lock file
                // starts at length zero.
                cacheStream = new FileStream(lockCachePath(pathStr), FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[Create:EIO] Failed to open lock cache file for {Path}", pathStr);
                return -LibC.EIO;
            }
            // If the handle slot is already taken, the new stream is disposed, so only streams
            // registered in _lockStreams stay open.
            if (!_lockStreams.TryAdd(handle, cacheStream))
            {
                Log.Error("[Create:EIO] Lock stream slot {Handle} already in use for {Path}", handle, pathStr);
                cacheStream.Dispose();
                return -LibC.EIO;
            }
            fi.fh = handle;
            return 0;
        }

        WriteStream writeStream;
        try
        {
            // The WriteStream buffers into the temporary directory and cuts parts at
            // WritePartThresholdBytes. NodeId ties it back to the node just created.
            writeStream = new WriteStream(pathStr, _temporaryDirectory.FullName, this, WritePartThresholdBytes)
            {
                NodeId = nodeId
            };
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[Create:EIO] WriteStream construction failed for {Path}", pathStr);
            return -LibC.EIO;
        }
        if (!_writeStreams.TryAdd(handle, writeStream))
        {
            Log.Error("[Create:EIO] WriteStream slot {Handle} already in use for {Path}", handle, pathStr);
            // FUSE callbacks are synchronous, so the async dispose is waited on in place.
            writeStream.DisposeAsync().AsTask().GetAwaiter().GetResult();
            return -LibC.EIO;
        }
        fi.fh = handle;

        return 0;
    }

    private ulong createFileNode(string pathStr, uint tapeId, out int errorCode, long size = 0L,
        long accessTime = 0L, long modificationTime = 0L, long changeTime = 0L,
        bool isPartialFileDescriptor = false, bool autoCreateParents = false)
    {
        // Holding _treeLock makes the existence check, the parent update and the insert one step
        // for every caller that also takes the lock.
        lock (_treeLock)
        {
            // Returns the new node id, or 0 with errorCode set to EEXIST when the path is taken or
            // ENOENT when no directory parent exists.
            if (pathExists(pathStr))
            {
                errorCode = -LibC.EEXIST;
                return 0;
            }

            var lastSep = pathStr.LastIndexOf('/');
            var parentPath = lastSep > 0 ? pathStr.Substring(0, lastSep) : "/";

            FileNode parentNode;
            // Without autoCreateParents the parent must already be a directory. With it, missing
            // ancestors are built by recursiveCreateDirectory.
            if (!autoCreateParents)
            {
                if (!TryGetNode(parentPath, out parentNode) || !parentNode.IsDir)
                {
                    errorCode = -LibC.ENOENT;
                    return 0;
                }
            }
            else if (!recursiveCreateDirectory(parentPath, out parentNode))
            {
                errorCode = -LibC.ENOENT;
                return 0;
            }

            // Increment the target Directory's link count
            parentNode.LinkCount++;
            _fileSystemTree.Upsert(parentPath, parentNode);

            Log.Trace("Creating file node: {Path}", pathStr);
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // A timestamp argument of 0 means "now", so callers can pass stored times and still
            // get sensible defaults for unknown ones.
            var fNode = new FileNode
            {
                NodeId = (ulong)Interlocked.Increment(ref _nodeId),
                IsDir = false,
                Size = size,
                AccessTime = accessTime == 0 ? now : accessTime,
                ModificationTime = modificationTime == 0 ? now : modificationTime,
                ChangeTime = changeTime == 0 ? now : changeTime,
                LinkCount = 1,
                TapeId = tapeId,
                IsPartialFileDescriptor = isPartialFileDescriptor
            };
            _fileSystemTree.Upsert(pathStr, fNode);
            errorCode = 0;
            return fNode.NodeId;
        }
    }

    /// <summary>
    /// C# locks are re-entrant, so this method can recurse and can be called from createFileNode
    /// while _treeLock is already held.
    /// </summary>
    private bool recursiveCreateDirectory(string pathStr, out FileNode node)
    {
        lock (_treeLock)
        {
            // Recursion stops at the first existing node. It succeeds only if that node is a
            // directory, so a file in the middle of the path fails the whole chain.
            if (TryGetNode(pathStr, out node))
                return node.IsDir;

            var lastSep = pathStr.LastIndexOf('/');
            var parentPath = lastSep > 0 ? pathStr.Substring(0, lastSep) : "/";

            if (!recursiveCreateDirectory(parentPath, out var parentNode))
                return false;

            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Ancestors are created top-down. For "/a/b/c" with only "/" present, "/a" is created
            // first, then "/a/b".
            node = new FileNode
            {
                NodeId = (ulong)Interlocked.Increment(ref _nodeId),
                LinkCount = 2, // "." + entry in parent
                IsDir = true,
                Size = 4096,
                AccessTime = now,
                ModificationTime = now,
                ChangeTime = now
            };
            _fileSystemTree.Upsert(pathStr, node);

            // Increment the target Directory's link count
            parentNode.LinkCount++;
            _fileSystemTree.Upsert(parentPath, parentNode);
            return true;
        }
    }

    // ==================================================================
    //  File Operations — Core
    // ==================================================================

    public int ReadLink(ReadOnlySpan<byte> path, Span<byte> buffer)
    {
        // Symbolic links are not supported, so every call answers ENOSYS.
        var pathStr = pathToString(path);
        Log.Trace("ReadLink: {Path}", pathStr);
        return -LibC.ENOSYS;
    }

    public int Truncate(ReadOnlySpan<byte> path, ulong length, FuseFileInfoRef fiRef)
    {
        var pathStr = pathToString(path);
        Log.Info("Truncate: {Path} to {Length}", pathStr, length);

        // Order of checks: missing node gives ENOENT, a directory gives EISDIR, an offline node
        // gives EIO. Only then is the lock path or the tape tried.
        if (!TryGetNode(pathStr, out var node))
            return -LibC.ENOENT;
        if (node.IsDir)
            return -LibC.EISDIR;
        if (refuseOfflineNode("Truncate", pathStr, node))
            return -LibC.EIO;

        if (isLockPath(pathStr))
        {
            // OpenOrCreate lets a truncate on a lock file whose cache file is missing create it at
            // the requested length.
            var cachePath = lockCachePath(pathStr);
            try
            {
                using var fs = new FileStream(cachePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite);
                fs.SetLength((long)length);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[Truncate:EIO] Lock cache truncate error for {Path}", pathStr);
                return -LibC.EIO;
            }
            setTruncatedSize(pathStr, node.NodeId, length);
            return 0;
        }

        // Read the state from the in-memory tree: `TapeId == 0` means the data tape hasn't
        // been assigned yet, and `_nodeToPath` gives us the data tape's real FS path.
        string? dataTapePath;
        // The node is re-read under the lock because it may have been reassigned to a tape since
        // the first lookup.
        lock (_treeLock)
        {
            if (!TryGetNode(pathStr, out node))
                return -LibC.ENOENT;
            // A tape path is used only when TapeId is set and the node id is registered in
            // _nodeToPath.
            dataTapePath = (node.TapeId != 0 && _nodeToPath.TryGetValue(node.NodeId, out var tapePath))
                ? tapePath
                : null;
        }
        // A file that is not on tape yet only has its recorded size changed.
        if (dataTapePath == null) // TapeId == 0 or NodeId wasn't registered against a tape yet
        {
            Log.Debug("Truncate: {Path} not yet on tape; updating node size only", pathStr);
            setTruncatedSize(pathStr, node.NodeId, length);
            return 0;
        }

        // The tape truncate runs with no timeout and carries the target length as ExpectedLength.
        // Any exception or unsuccessful result maps to EIO below.
        runBlockingTapeTask(new ReadWriteTask
        {
            Action = EActionType.Truncate,
            Path = dataTapePath,
            TapeId = node.TapeId,
            ExpectedLength = length,
        }, nameof(Truncate), pathStr, null, false, null, out var task);
        ReadWriteTaskResult readWriteTaskResult;
        try
        {
            readWriteTaskResult = task.GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[Truncate:EIO] Error truncating file: {TapeId} {Path}", node.TapeId, dataTapePath);
            return -LibC.EIO;
        }
        if (!readWriteTaskResult.Success)
        {
            Log.Error("[Truncate:EIO] Error truncating file: {TapeId} {Path}", readWriteTaskResult.TapeId,
                readWriteTaskResult.Path);
            return -LibC.EIO;
        }

        // The size is updated only after the tape reports success, so a failed truncate leaves the
        // old size in place.
        setTruncatedSize(pathStr, node.NodeId, length);
        return 0;
    }

    private void setTruncatedSize(string pathStr, ulong nodeId, ulong length)
    {
        // Size is set outright here, so truncate can shrink a file. Write, by contrast, only ever
        // raises the size through Math.Max.
        tryMutateNode(pathStr, nodeId, (ref FileNode n) => n.Size = (long)length);
    }

    public int Write(ReadOnlySpan<byte> path, ulong offset, ReadOnlySpan<byte> buffer, ref FuseFileInfo fi)
    {
        // The handle in fi.fh decides the route: a lock cache stream, a WriteStream, or EBADF when
        // neither exists.
        var pathStr = pathToString(path);
        Log.Trace("Write: {Path} (offset: {Offset}; len: {Length})", pathStr, offset, buffer.Length);

        if (!TryGetNode(pathStr, out var node))
            return -LibC.ENOENT;
        if (node.IsDir)
            return -LibC.EISDIR;

        if (_lockStreams.TryGetValue(fi.fh, out var cacheStream))
        {
            long lockEnd;
            try
            {
                // The lock cache honours the offset by seeking, so rewrites land in place.
                cacheStream.Seek((long)offset, SeekOrigin.Begin);
                cacheStream.Write(buffer);
                lockEnd = (long)offset + buffer.Length;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[Write:EIO] Lock cache write error for {Path}", pathStr);
                return -LibC.EIO;
            }
            // The size only grows: rewriting bytes inside the file leaves it unchanged.
            tryMutateNode(pathStr, node.NodeId, (ref FileNode n) => n.Size = Math.Max(n.Size, lockEnd));
            return buffer.Length;
        }

        // Go directly to stream pool using handle
        if (!_writeStreams.TryGetValue(fi.fh, out var stream))
        {
            Log.Error("[Write:EBADF] No WriteStream for handle {Handle} on {Path} (node {NodeId}, isDir={IsDir}, tapeId={TapeId})",
                fi.fh, pathStr, node.NodeId, node.IsDir, node.TapeId);
            // A handle with no stream means Create did not register this handle.
            return -LibC.EBADF;
        }
        // A tape file is written front to back, so a write that does not continue at the end
        // of the file is refused instead of being appended at the wrong place.
        if ((long)offset != node.Size)
            return -LibC.ESPIPE;
        try
        {
            // The span is copied to an array for the async call. The offset was checked above, so
            // the WriteStream receives the bytes in file order.
            stream.WriteAsync(buffer.ToArray()).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[Write:EIO] WriteStream failure for {Path} (handle {Handle}, offset {Offset}, len {Length})", pathStr, fi.fh, offset, buffer.Length);
            return -LibC.EIO;
        }

        // For example, offset 8192 with 4096 bytes gives end 12288, and a node already at 20000
        // bytes stays at 20000.
        var end = (long)offset + buffer.Length;
        tryMutateNode(pathStr, node.NodeId, (ref FileNode n) => n.Size = Math.Max(n.Size, end));
        return buffer.Length;
    }

    // ==================================================================
    //  Filesystem Stats
    // ==================================================================

    public int StatFS(ReadOnlySpan<byte> path, ref statvfs statfs)
    {
        Log.Trace("StatFS: {Path}", path.ToString());

        // Aggregate across reachable drives only: an offline drive reports 0 free / unknown
        // total, and folding that in would make the virtual filesystem look misconfigured
        // even when most of the library is still usable.
        var totalFreeBytes = 0UL;
        var totalCapacityBytes = 0UL;
        var reachableTapeCount = 0;
        lock (_tapes)
        {
            foreach (var tape in _tapes.Values)
            {
                if (tape.IsOffline)
                    continue;
                // A negative free-space value counts as zero rather than lowering the total.
                totalFreeBytes += Math.Max(0, tape.FreeSpace);
                // Each reachable tape adds the same fixed capacity constant, whatever its own free
                // space is.
                totalCapacityBytes += 13194139533312UL;
                reachableTapeCount++;
            }
        }

        // Integer division drops partial blocks: 10000 free bytes give 2 blocks of 4096.
        var totalFreeBlocks = totalFreeBytes / 4096UL;
        // With no reachable tape the advertised total falls back to the free total.
        var totalBlocks = reachableTapeCount > 0
            ? totalCapacityBytes / 4096UL
            : totalFreeBlocks;

        statfs.f_bsize = (ulong_t)4096UL;
        statfs.f_frsize = (ulong_t)4096UL;
        statfs.f_blocks = totalBlocks;
        statfs.f_bfree = totalFreeBlocks;
        statfs.f_bavail = totalFreeBlocks;
        // Total and free file counts are equal and very large, so no file slots ever appear used.
        statfs.f_files = 0x7fffffffffffffff;
        statfs.f_ffree = 0x7fffffffffffffff;
        // File names may be up to 255 bytes.
        statfs.f_namemax = 255;
        return 0;
    }

    // ==================================================================
    //  Metadata Operations — Permissions, Ownership, Links
    // ==================================================================

    public int ChMod(ReadOnlySpan<byte> path, mode_t mode, FuseFileInfoRef fiRef)
    {
        // Permissions are not stored, so chmod answers ENOSYS.
        Log.Trace("ChMod: {Path}", path.ToString());
        return -LibC.ENOSYS;
    }

    public int Link(ReadOnlySpan<byte> fromPath, ReadOnlySpan<byte> toPath)
    {
        Log.Trace("Link: {From} -> {To}", fromPath.ToString(), toPath.ToString());
        // Hard links are not supported.
        return -LibC.ENOSYS;
    }

    public int UpdateTimestamps(ReadOnlySpan<byte> path, ref timespec atime, ref timespec mtime, FuseFileInfoRef fiRef)
    {
        // Timestamps cannot be set from outside; they change only through this class's own node
        // updates.
        Log.Trace("UpdateTimestamps: {Path}", path.ToString());
        return -LibC.ENOSYS;
    }

    // ==================================================================
    //  Sync/Flush Operations
    // ==================================================================

    public int Flush(ReadOnlySpan<byte> path, ref FuseFileInfo fi)
    {
        var pathStr = pathToString(path);
        Log.Debug("Flush: {Path}", pathStr);

        // Flushing an open WriteStream waits for its pending uploads before returning F_OK (0).
        if (_writeStreams.TryGetValue(fi.fh, out var stream))
        {
            Log.Debug("Flushing file (HIT): {Path}", pathStr);
            try
            {
                stream.FlushUploadsAsync(CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[Flush:EIO] Upload flush failure for {Path} (handle {Handle})", pathStr, fi.fh);
                return -LibC.EIO;
            }
            return F_OK;
        }

        // With no stream on the handle, the call only checks the path: it reports ENOENT or
        // EISDIR, otherwise success.
        if (!TryGetNode(pathStr, out var fNode))
            return -ENOENT;

        if (fNode.IsDir)
            return -EISDIR;

        Log.Debug("Flushing file (MISS): {Path}", pathStr);

        return F_OK;
    }

    public int FSync(ReadOnlySpan<byte> path, ref FuseFileInfo fi)
    {
        // fsync reports success without doing anything; uploads are pushed by Flush.
        Log.Trace("FSync: {Path}", path.ToString());
        return 0;
    }

    // ==================================================================
    //  Extended Attributes
    // ==================================================================

    public int SetXAttr(ReadOnlySpan<byte> path, ReadOnlySpan<byte> name, ReadOnlySpan<byte> data, int flags)
    {
        Log.Trace("SetXAttr: {Path}", pathToString(path));
        // Extended attributes are refused across the board with ENOTSUP.
        return -LibC.ENOTSUP;
    }

    public int GetXAttr(ReadOnlySpan<byte> path, ReadOnlySpan<byte> name, Span<byte> data)
        => -LibC.ENOTSUP;

    public int ListXAttr(ReadOnlySpan<byte> path, System.Span<byte> list)
        => -LibC.ENOTSUP;

    public int RemoveXAttr(ReadOnlySpan<byte> path, ReadOnlySpan<byte> name)
        => -LibC.ENOTSUP;

    // ==================================================================
    //  Directory Operations
    // ==================================================================

    public int OpenDir(ReadOnlySpan<byte> path, ref FuseFileInfo fi)
    {
        var pathStr = pathToString(path);
        Log.Trace("OpenDir: {Path}", pathStr);

        // The only checks are that the path exists and is a directory.
        if (!TryGetNode(pathStr, out var node))
            return -LibC.ENOENT;

        if (!node.IsDir)
            return -LibC.ENOTDIR;

        // fi.fh stays 0; no directory handle is allocated.
        return 0;
    }

    public int ReleaseDir(ReadOnlySpan<byte> path, ref FuseFileInfo fi)
    {
        // Nothing is allocated in OpenDir, so there is nothing to release.
        Log.Trace("ReleaseDir: {Path}", pathToString(path));
        return 0;
    }

    public int FSyncDir(ReadOnlySpan<byte> readOnlySpan, bool onlyData, ref FuseFileInfo fi)
    {
        Log.Trace("FSyncDir: {Path}", readOnlySpan.ToString());
        return -LibC.ENOSYS;
    }


    // ==================================================================
    //  Access Control
    // ==================================================================

    public int Access(ReadOnlySpan<byte> path, mode_t mode)
    {
        var pathStr = pathToString(path);
        Log.Trace("Access: {Path}", pathStr);

        // The requested mode is ignored; any existing path passes.
        if (!pathExists(pathStr))
            return -LibC.ENOENT;

        return 0;
    }

    public int FAllocate(ReadOnlySpan<byte> path, int mode, ulong offset, long length, ref FuseFileInfo fi)
    {
        Log.Trace("FAllocate: {Path}", path.ToString());
        return -LibC.ENOSYS;
    }

    /// <summary>
    /// Builds a timespec with zero nanoseconds, so sub-second precision is dropped.
    /// </summary>
    private static timespec fromSeconds(long seconds)
        => new() { tv_sec = seconds, tv_nsec = 0 };

    public bool SupportsMultiThreading { get; }

    public async Task FlushAsync(CancellationToken cancellationToken)
    {
        // Persists the file descriptor store, the store that supplies the part hashes used in
        // planDataTarget.
        await _fileDescriptorStore.FlushAsync(cancellationToken);
    }

    // =====================================================================
    //  Last-resort data backfill — see the type comment on _dataStaging
    // =====================================================================

    private static DirectoryInfo createDataStaging(DirectoryInfo persistentDatabaseDirectory)
    {
        // CreateSubdirectory returns the folder if it already exists. The *.tmp sweep then clears
        // leftovers from earlier runs, subfolders included.
        var staging = persistentDatabaseDirectory.CreateSubdirectory("data-parts");
        // Parts are transient — scrubbed when unpinned — so anything left over is debris from a
        // crashed run rather than something anyone's open reads still need.
        foreach (var file in staging.EnumerateFiles("*.tmp", SearchOption.AllDirectories))
            tryDeleteFile(file.FullName);
        return staging;
    }

    private static void tryDeleteFile(string path)
    {
        // Failures are ignored so that a sweep continues past files it cannot remove.
        try { File.Delete(path); }
        catch { /* debris or absent — the next scrub pass tries again */ }
    }

    private static void tryDeleteDirectory(string path)
    {
        // Removes the whole tree. Errors are logged as warnings instead of thrown, so one stuck
        // folder does not stop a prune.
        try
        {
            if (Directory.Exists(path))
                Directory.Delete(path, recursive: true);
        }
        catch (Exception ex)
        {
            Log.Warn(ex, "Data backfill: could not remove {Path}", path);
        }
    }

    /// <summary>
    /// Removes staging directories whose part no longer corresponds to anything: the content made it into
    /// the shared cache, or the copy was deleted, or its copies moved to a tape this library no longer holds.
    /// Bounds the damage when the drive cap is tuned too high for the tapes present.
    /// </summary>
    private void pruneDataStaging(Func<string, bool> isLive)
    {
        // Each staging folder is named after a target basename. It is kept only when isLive says
        // the file still exists and the shared cache does not hold it yet.
        foreach (var entry in _dataStaging!.EnumerateDirectories())
        {
            if (isLive(entry.Name) && !_dataCache!.Contains(entry.Name))
                continue;
            Log.Info("Data backfill: removing staged parts of {Basename} — {Reason}", entry.Name,
                isLive(entry.Name) ? "already cached" : "no longer on any tape");
            tryDeleteDirectory(entry.FullName);
        }
    }

    /// <summary>Bytes currently staged for the data backfill.</summary>
    public long DataStagingBytes
    {
        get
        {
            // Sums every staged file, subfolders included. A missing staging area or any
            // enumeration error reports 0.
            try { return _dataStaging?.EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) ?? 0; }
            catch { return 0; }
        }
    }

    /// <summary>
    /// Resolves a catalogued file into the parts it is assembled from — itself for an ordinary file, its
    /// part list for a part descriptor. Null when the part list can't be recovered (descriptor unreadable,
    /// part tape not in this library's range), in which case the file is skipped rather than half-cached.
    /// </summary>
    private DataTarget? planDataTarget(ScannedFile file)
    {
        // Each target gets its own folder under staging, named by the file's basename, along with
        // the hash the assembled content is expected to match.
        var target = new DataTarget
        {
            File = file,
            StagingDirectory = Path.Combine(_dataStaging!.FullName, file.Basename),
            ExpectedSha256 = dataCacheExpectedHash(file.Basename, file.IsPartDescriptor),
        };

        if (!file.IsPartDescriptor)
        {
            // An ordinary file is a single part at index 0 that covers the whole file and shares
            // its expected hash.
            target.Parts.Add(new DataPart(target, 0, file.Basename, file.TapeId, file.File.Size, target.ExpectedSha256));
            return target;
        }

        // A descriptor's part list comes from _storageMetadata. A missing or empty list skips the
        // file.
        var partList = _storageMetadata.Get(file.Basename)?.Parts;
        if (partList == null || partList.Count <= 0)
        {
            Log.Warn("Data backfill: {Path} — part list unknown, skipped", file.File.LogicalPath);
            return null;
        }

        long total = 0;
        for (var i = 0; i < partList.Count; i++)
        {
            var partPath = partList[i];
            // Part paths may be stored with or without a leading slash, so both forms are looked
            // up.
            var lookupPath = partPath.StartsWith('/') ? partPath : "/" + partPath;
            if (!TryGetNode(lookupPath, out var partNode) && !TryGetNode(partPath, out partNode)
                || partNode.TapeId == 0 || !_nodeToPath.TryGetValue(partNode.NodeId, out var tapePath))
            {
                // All or nothing: a part that is not on any tape skips the whole file.
                Log.Warn("Data backfill: {Path} — part {Part} is not on any tape, skipped", file.File.LogicalPath, partPath);
                return null;
            }
            // Each part is named after its tape-side basename. That name is also used to look up
            // its hash in the descriptor store.
            var partBasename = Path.GetFileName(tapePath);
            target.Parts.Add(new DataPart(target, i, partBasename, partNode.TapeId, partNode.Size,
                _fileDescriptorStore.GetEntry(partBasename)?.Sha256));
            total += partNode.Size;
        }

        // For example, parts of 4, 4 and 2 bytes match a 10-byte file. Parts totalling 9 bytes
        // would make the whole target return null.
        if (total != file.File.Size)
        {
            // A complete descriptor's parts always sum to the file size; anything else is a layout we
            // don't recognise, so it is refused rather than cached.
            Log.Warn("Data backfill: {Path} — its parts hold {Parts} bytes, the file {Size}; skipped",
                file.File.LogicalPath, total, file.File.Size);
            return null;
        }

        return target;
    }

    /// <summary>Test seam: the catalogued cache target of a file, or null when it isn't cacheable.</summary>
    internal IReadOnlyList<string>? DataPartsOf(string logicalPath)
    {
        // Scans the whole catalog for the first file with this logical path, then reuses the same
        // planning as the backfill.
        var file = scanCatalogFiles().FirstOrDefault(s => s.File.LogicalPath == logicalPath);
        if (file == null) return null;
        var target = planDataTarget(file);
        return target?.Parts.Select(p => p.Basename).ToList();
    }

    /// <summary>Test seam: where a target's parts are staged.</summary>
    internal string DataStagingDirectoryOf(string basename) => Path.Combine(_dataStaging!.FullName, basename);

    /// <summary>
    /// Both presence and exact size are required; for example, a 4096-byte part staged with 1000
    /// bytes counts as not staged.
    /// </summary>
    private static bool isStaged(DataPart part)
    {
        // Size as well as presence: a part caught mid-fetch (killed process, I/O error) would otherwise
        // pass for good on the next run and the target would be assembled short.
        var info = new FileInfo(part.StagedPath);
        return info.Exists && info.Length == part.Size;
    }
}
