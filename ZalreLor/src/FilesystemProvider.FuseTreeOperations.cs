/*
 * Serves FUSE release, rename, read, directory listing, rmdir and unlink over an in-memory
 * ZoneTree that maps each path to a FileNode, while the file contents themselves live on tape. A
 * node's NodeId keys _nodeToPath, which holds the basename of its copy on tape, and together with
 * its TapeId that basename locates the copy. Changes that must see one consistent node are made
 * under _treeLock. Tape work is queued through runBlockingTapeTask and waited for outside that
 * lock, often with a time bound after which a late-completion callback finishes the job. Open
 * handles are found by fi.fh in separate dictionaries for lock-cache, data-cache, cached-read,
 * read and write streams. Paths under /locks/ only touch local cache files and the tree, never
 * tape.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using ZoneTree;
using ZoneTree.Core;
using ZoneTree.Options;
using Tmds.Fuse;
using Tmds.Linux;
using ZalreLor.Diagnostics;
using ZalreLor.Scheduling;
using ZalreLor.Streams;

namespace ZalreLor;

// ReSharper disable once CheckNamespace
public partial class FilesystemProvider : IFilesystemProvider, IFuseFileSystem, IDisposable
{
    /// <summary>
    /// Checks the handle dictionaries in a fixed order, and the first match decides how the handle
    /// is closed. Only a write stream leads to tape work: its content is finalized, committed to
    /// whichever node still owns it, and any superseded copy is then cleaned up.
    /// </summary>
    public void Release(ReadOnlySpan<byte> path, ref FuseFileInfo fi)
    {
        var pathStr = pathToString(path);
        Log.Debug("Release: {Path}", pathStr);

        // A cached-read handle owns only an in-memory buffer, so removing its entry is all the
        // cleanup it needs.
        if (_cachedReads.TryRemove(fi.fh, out _))
            return;

        if (_dataCacheStreams.TryRemove(fi.fh, out var dataCache))
        {
            dataCache.Dispose();
            return;
        }

        // Lock, read and write handles are resolved only after this lookup, so when the path is
        // gone from the tree their streams are only disposed here.
        if (!TryGetNode(pathStr, out var node))
        {
            if (_lockStreams.TryRemove(fi.fh, out var orphanLock))
                orphanLock.Dispose();
            if (_readStreams.TryRemove(fi.fh, out var orphanRead))
                orphanRead.Dispose();
            if (_writeStreams.TryRemove(fi.fh, out var orphanWrite))
                orphanWrite.DisposeAsync().AsTask().GetAwaiter().GetResult();
            return;
        }
        if (node.IsDir)
            return;
            
        if (_lockStreams.TryRemove(fi.fh, out var lockCache))
        {
            lockCache.Dispose();
            return;
        }
            
        // There is no return after this dispose, so a handle present in both the read and the
        // write dictionaries gets both closed.
        if (_readStreams.TryRemove(fi.fh, out var readStream))
            readStream.Dispose();

        if (_writeStreams.TryRemove(fi.fh, out var writeStream))
        {
            try
            {
                // The stream's own NodeId wins when it is set, and 0 means the stream carries
                // none, so the node now at the path stands in. For example, a stream with NodeId 0
                // on a path whose node has NodeId 7 is treated as writing node 7.
                var writtenNodeId = writeStream.NodeId != 0 ? writeStream.NodeId : node.NodeId;
                // The path now resolves to a different node and this handle wrote nothing, so
                // there is nothing of this handle's to commit.
                if (!writeStream.HasContent && node.NodeId != writtenNodeId)
                {
                    Log.Info("Release: {Path} names another file now and nothing was written through this handle", pathStr);
                    return;
                }

                // Only an unwritten handle on a file already on tape (TapeId not 0) is skipped
                // here; an unwritten handle on a file that was never on tape still goes through
                // finalization.
                if (!writeStream.HasContent && node.TapeId != 0)
                {
                    // Nothing was written through this handle: the copy on tape stays as it is.
                    Log.Info("Release: no data written to existing file {Path}, keeping its tape copy", pathStr);
                    return;
                }
                Log.Info("Writing file ({Path}) to tape...", pathStr);

                var writtenRealPath = writeStream.RealPath;
                (uint NewTapeId, string Basename, bool IsMultipart) finalize;
                try
                {
                    // The wait is keyed to the completion of the finalization, not a timeout.
                    var finalization = writeStream.FinalizeAsync();
                    // Blocks until the finalization task ends. An exception from finalizing
                    // surfaces from GetResult on the next line and lands in the catch below.
                    waitForTape(finalization, "Release", pathStr);
                    finalize = finalization.GetAwaiter().GetResult();
                }
                catch (Exception e)
                {
                    // A failed finalization leaves the tree pointing at content that never reached
                    // tape, so the entry is removed below.
                    Log.Error(e, "Release: FinalizeWrite failed for {Path} — removing from tree to prevent ghost file", pathStr);
                    _health.RecordError("Release", null, null, $"write of {pathStr} failed: {e.GetBaseException().Message}");
                    // Remove ghost from tree: the file was not successfully written to tape.
                    // NodeId guard: never delete a different file that now lives at this path.
                    lock (_treeLock)
                    {
                        // Both the tree entry and the basename mapping are dropped together, and
                        // only for the node this write belonged to.
                        if (TryGetNode(pathStr, out var ghost) && ghost.NodeId == writtenNodeId)
                        {
                            _fileSystemTree.TryDelete(ref pathStr, out _);
                            _nodeToPath.TryRemove(writtenNodeId, out _);
                        }
                    }
                    return;
                }

                Log.Info("File ({Path}) written to tape.", pathStr);

                // Record the new on-tape basename and TapeId under _treeLock, and remember the
                // superseded copy so it can be deleted once this write is committed.
                string? supersededBasename = null;
                // Captured before TapeId is overwritten below; otherwise the old copy could no
                // longer be located on its own tape.
                uint supersededTapeId = 0;
                // targetPath is where the write is committed — the path may have moved;
                // it stays null when the written content has to be discarded.
                string? targetPath = pathStr;
                lock (_treeLock)
                {
                    FileNode updatedNode;
                    // Four cases follow: the node is still at its path, it was renamed elsewhere,
                    // another file took the path, or the file was deleted while the write ran.
                    var foundAtWritePath = TryGetNode(pathStr, out var atWritePath);

                    if (foundAtWritePath && atWritePath.NodeId == writtenNodeId)
                    {
                        updatedNode = atWritePath; // the node this write belongs to is still in place
                    }
                    else if (tryFindFileNode(writtenNodeId, out var recoveredPath, out var recoveredNode))
                    {
                        // The node was renamed while the write ran: commit to its live path.
                        Log.Info("Release: {Path} was renamed to {LivePath} while being written; committing there", pathStr, recoveredPath);
                        // tryFindFileNode searches by NodeId, so a rename during the write still
                        // finds the live path.
                        targetPath = recoveredPath;
                        updatedNode = recoveredNode;
                    }
                    else if (foundAtWritePath || node.NodeId != writtenNodeId)
                    {
                        // Another file lives at the path now: the written content is discarded below.
                        updatedNode = default;
                        // A null targetPath marks the written content for discarding after the
                        // lock is released.
                        targetPath = null;
                    }
                    else
                    {
                        // The file was deleted while being written: keep the written content.
                        Log.Info("Release: {Path} disappeared while being written; registering the written content", pathStr);
                        // The node captured at the start of Release is re-inserted at its old
                        // path, so the written content stays reachable.
                        updatedNode = node;
                    }

                    if (targetPath != null)
                    {
                        // Superseded copy to delete AFTER commit.
                        if (_nodeToPath.TryGetValue(updatedNode.NodeId, out var oldPath))
                        {
                            // Read before the mapping is replaced at the Upsert below: this is the
                            // previous copy's basename, which is deleted only after the new copy
                            // is committed.
                            supersededBasename = oldPath;
                            supersededTapeId = updatedNode.TapeId;
                        }

                        // The node now points to the tape and the descriptor that finalization
                        // produced.
                        updatedNode.TapeId = finalize.NewTapeId;
                        updatedNode.IsPartialFileDescriptor = finalize.IsMultipart;
                        // Take over the timestamps of the uploaded descriptor.
                        var uploadedEntry = _fileDescriptorStore.GetEntry(finalize.Basename);
                        // Without a descriptor entry, the node keeps the timestamps it already
                        // had.
                        if (uploadedEntry != null)
                        {
                            updatedNode.ModificationTime = uploadedEntry.ModificationTime;
                            updatedNode.AccessTime = uploadedEntry.AccessTime;
                            updatedNode.ChangeTime = uploadedEntry.ChangeTime;
                        }
                        // The mapping and the tree entry are updated in the same locked section,
                        // so a NodeId never points at a stale basename while the tree shows the
                        // new node.
                        _nodeToPath[updatedNode.NodeId] = finalize.Basename;
                        _fileSystemTree.Upsert(ref targetPath, ref updatedNode);
                    }
                }

                // The discarded content may be on tape as several parts; the uploaded part list is
                // passed only when finalization reported a multipart file, otherwise an empty
                // collection.
                if (targetPath == null)
                {
                    Log.Warn("Release: {Path} was replaced by another file while being written — discarding the new content {Basename} (tape {TapeId})",
                        pathStr, finalize.Basename, finalize.NewTapeId);
                    discardAbandonedWrite(pathStr, finalize.Basename, finalize.NewTapeId, finalize.IsMultipart ? writeStream.UploadedParts : []);
                    return;
                }

                // The old copy is deleted only when it exists and carries a different basename
                // than the copy that was just committed.
                if (!string.IsNullOrEmpty(supersededBasename) && !string.Equals(supersededBasename, finalize.Basename, StringComparison.Ordinal))
                    deleteSupersededCopy(targetPath, supersededBasename, supersededTapeId, finalize.Basename);

                // The write committed at a different path than it started at: bring the
                // descriptor's path in line with the committed one.
                if (!string.Equals(writtenRealPath, targetPath, StringComparison.Ordinal))
                    reconcileDescriptorPath(targetPath, writtenRealPath, finalize.Basename, finalize.NewTapeId);
            }
            finally
            {
                // Runs on every exit from the try, including the early returns and the failure
                // path, so every write stream is disposed exactly once here.
                writeStream.DisposeAsync().AsTask().GetAwaiter().GetResult();
            }
        }
    }
    
    /// <summary>
    /// Deletes the copy of a file that a committed write just superseded, from its own tape.
    /// A copy on an offline tape is tombstoned instead. Failures are logged only.
    /// </summary>
    private void deleteSupersededCopy(string pathStr, string supersededBasename, uint supersededTapeId, string newBasename)
    {
        // Tape details are gathered only for logging; an unknown TapeId leaves them at false and
        // null.
        bool supersededTapeReadOnly = false;
        string? supersededTapeLabel = null;

        lock (_tapes)
        {
            if (_tapes.TryGetValue(supersededTapeId, out var supersededTapeInfo))
            {
                supersededTapeReadOnly = supersededTapeInfo.IsReadOnly;
                supersededTapeLabel = supersededTapeInfo.Slot?.Label;
            }
        }

        try
        {
            // A true result means the copy sits on an offline tape and was tombstoned instead, so
            // no tape delete is queued.
            if (tombstoneOfflineCopy("Release", pathStr, supersededBasename, supersededTapeId))
                return;
        }
        catch (Exception e)
        {
            Log.Error(e, "Release: could not tombstone superseded {OldBasename} on offline tape {OldTapeId}/{OldTapeLabel} — it is reported as a duplicate of {Path} once the tape is back",
                supersededBasename, supersededTapeId, supersededTapeLabel, pathStr);

            // When the tombstone cannot be written, no delete is attempted either; the old copy
            // stays on tape.
            return;
        }

        Log.Info("Release: deleting superseded tape file {OldBasename} (tape {OldTapeId}/{OldTapeLabel}, ro={ReadOnly}) replaced by {NewBasename}",
            supersededBasename, supersededTapeId, supersededTapeLabel, supersededTapeReadOnly, newBasename);

        // One local handler serves both the immediate result and a late completion, so the outcome
        // is logged the same way either way.
        void cleanupFinished(Task<ReadWriteTaskResult> completion) =>
            supersededCleanupFinished(completion, pathStr, supersededBasename, supersededTapeId, supersededTapeLabel, supersededTapeReadOnly, newBasename);

        try
        {
            // The wait is bounded by ReleaseCleanupTimeout. Only a completed outcome is handled
            // here; otherwise the callback passed in handles the result when it arrives.
            if (runBlockingTapeTask(
                    new ReadWriteTask { Action = EActionType.Delete, Path = supersededBasename, TapeId = supersededTapeId },
                    "Release", pathStr, ReleaseCleanupTimeout, withdrawOnTimeout: false,
                    cleanupFinished, out var cleanup) == EBlockingOutcome.Completed)
            {
                cleanupFinished(cleanup);
            }
        }
        catch (Exception e)
        {
            // Queueing failures do not affect the already committed write; they are only logged.
            Log.Warn(e, "Release: could not queue the cleanup-Delete of superseded {OldBasename} — orphaned on tape", supersededBasename);
        }
    }
    
    /// <summary>
    /// Renames the on-tape descriptor of a file to its committed path after a rename raced the
    /// write's release, and updates the descriptor store entry when the rename succeeded.
    /// </summary>
    private void reconcileDescriptorPath(string pathStr, string finalizedRealPath, string newBasename, uint tapeId)
    {
        // Called only when the committed path differs from the path the write stream finished
        // with, for example after a rename raced the release.
        Log.Info("Release: reconciling stale descriptor path '{Old}' -> '{New}'", finalizedRealPath, pathStr);

        // Bounded wait: a rename that finishes later is only logged.
        var basename = Path.GetFileName(newBasename);

        try
        {
            // The rename targets the new copy's descriptor, given by basename on the new tape, and
            // sets the descriptor's recorded path to the committed path.
            if (runBlockingTapeTask(
                    new ReadWriteTask { Action = EActionType.Rename, Path = basename, NewPath = pathStr, TapeId = tapeId },
                    "Release", pathStr, ReleaseCleanupTimeout,
                    withdrawOnTimeout: false,
                    self => Log.Info("Release: delayed descriptor reconciliation of {Path} finished (success={Success})",
                        pathStr, self.IsCompletedSuccessfully && self.Result.Success),
                    out var reconcile) == EBlockingOutcome.Completed)
            {
                // The descriptor store entry is changed only after the tape confirms the rename,
                // so the store and the tape index agree on the old path whenever the rename fails.
                if (!reconcile.GetAwaiter().GetResult().Success)
                    Log.Warn("Release: failed to reconcile descriptor path for {Path}; tape .idx still holds the old path", pathStr);
                else
                    _fileDescriptorStore.UpdateEntryPath(basename, pathStr);
            }
        }
        catch (Exception e)
        {
            Log.Warn(e, "Release: failed to reconcile descriptor path for {Path}; tape .idx still holds the old path", pathStr);
        }
    }
    
    /// <summary>
    /// Renames a file. Cross-domain renames (between /locks/ and tape) are refused with -EXDEV.
    /// Renames inside /locks/ move the cache file only; other renames update the tree, retarget
    /// active write streams and rename the file on tape once it is there.
    /// </summary>
    public int Rename(ReadOnlySpan<byte> path, ReadOnlySpan<byte> newPath, int flags)
    {
        // Both paths are decoded from FUSE byte spans before any checks.
        var pathStr = pathToString(path);
        var newPathStr = pathToString(newPath);
        Log.Info("Rename: {Old} -> {New}", pathStr, newPathStr);

        // The source must exist, and an offline source is refused before anything changes.
        if (!TryGetNode(pathStr, out var node))
            return -LibC.ENOENT;
        if (refuseOfflineNode("Rename", pathStr, node))
            return -LibC.EIO;

        // A target on an offline tape is refused up front, because overwriting it would need to
        // remove its copy.
        if (TryGetNode(newPathStr, out var overwriteTarget) && refuseOfflineSupersede("Rename", newPathStr, overwriteTarget))
            return -LibC.EIO;

        // Cross-domain rename between /locks/ and tape is refused.
        if (isLockPath(pathStr) != isLockPath(newPathStr))
        {
            // Refused because lock files live only in the local cache while other files live on
            // tape, so neither side can hold the other.
            Log.Error("[Rename:EXDEV] cross-domain rename between /locks/ and tape: {Old} -> {New}",
                pathStr, newPathStr);
            return -LibC.EXDEV;
        }

        // Renaming onto itself succeeds without changes, but only after the offline and
        // cross-domain checks above have passed.
        if (string.Equals(pathStr, newPathStr, StringComparison.Ordinal))
            return LibC.F_OK;

        // Set to the source's tape basename under the lock; it stays null when the file is not on
        // tape yet.
        string? oldTapePath = null;
        // Built under the lock but queued only after the lock is released.
        ReadWriteTask? deleteTask = null;

        // Lock cache path: rename between /locks/ paths stays entirely in memory.
        if (isLockPath(pathStr))
        {
            // The source is looked up again under the lock because it may have changed since the
            // first check.
            lock (_treeLock)
            {
                if (!TryGetNode(pathStr, out var lockNode))
                    return -LibC.ENOENT;

                // An existing target is replaced only when it resolves to a file; a path that
                // exists without a resolvable node, or a directory, yields EISDIR.
                if (pathExists(newPathStr))
                {
                    if (!TryGetNode(newPathStr, out var targetNode) || targetNode.IsDir)
                        return -LibC.EISDIR;
                }

                // Physically move the temp file so existing read streams continue to work.
                var oldCachePath = lockCachePath(pathStr);
                // An existing target cache file is deleted first so the move cannot collide with
                // it. With no source cache file nothing moves and only the tree changes.
                var newCachePath = lockCachePath(newPathStr);
                try
                {
                    if (File.Exists(oldCachePath))
                    {
                        if (File.Exists(newCachePath))
                            File.Delete(newCachePath);
                        File.Move(oldCachePath, newCachePath);
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e, "[Rename:EIO] Lock cache move error: {Old} -> {New}", oldCachePath, newCachePath);
                    return -LibC.EIO;
                }

                // Upsert before delete, so at no point is the node missing from both paths.
                _fileSystemTree.Upsert(ref newPathStr, ref lockNode);
                _fileSystemTree.TryDelete(ref pathStr, out _);
            }
        }
        else
        {
            // Declared outside the lock, because the tape rename below reads it after the lock.
            FileNode currentNode;
            lock (_treeLock)
            {
                // Checked again under the lock, since the node may have been removed or replaced
                // after the first lookup.
                if (!TryGetNode(pathStr, out currentNode))
                    return -LibC.ENOENT;

                if (pathExists(newPathStr))
                {
                    // Same target rule as for lock paths: only a file can be overwritten.
                    if (!TryGetNode(newPathStr, out var targetNode) || targetNode.IsDir)
                        return -LibC.EISDIR;

                    // The overwritten file's copy is tombstoned when its tape is offline,
                    // otherwise it is deleted from its own tape outside the lock.
                    var orphanedCopyTombstoned = false;

                    // Only a target that is on tape and has a known basename needs its old copy
                    // handled.
                    if (targetNode.TapeId != 0 && _nodeToPath.TryGetValue(targetNode.NodeId, out var overwrittenBasename))
                    {
                        // Repeated under the lock because the target may have been replaced since
                        // the unlocked check.
                        if (refuseOfflineSupersede("Rename", newPathStr, targetNode))
                            return -LibC.EIO;

                        try
                        {
                            // True means the copy was on an offline tape and is now tombstoned, so
                            // no delete is queued for it.
                            orphanedCopyTombstoned = tombstoneOfflineCopy("Rename", newPathStr, overwrittenBasename, targetNode.TapeId);
                        }
                        catch (Exception e)
                        {
                            Log.Error(e, "[Rename:EIO] could not tombstone {Basename} of {Target} on its offline tape — nothing changed",
                                overwrittenBasename, newPathStr);

                            // The tombstone failed before any tree change, so the rename is
                            // refused with the tree intact.
                            return -LibC.EIO;
                        }
                    }

                    // Drop the overwritten node from the tree.
                    _fileSystemTree.TryDelete(ref newPathStr, out _);
                    // The removed basename becomes the delete target below; an empty one means
                    // there is no tape copy to clean up.
                    _nodeToPath.TryRemove(targetNode.NodeId, out var removedBasename);

                    // Either a tombstone or a queued delete handles the old copy, never both.
                    if (!orphanedCopyTombstoned && targetNode.TapeId != 0 && !string.IsNullOrEmpty(removedBasename))
                    {
                        Log.Info("Rename: overwriting tape-backed {Target} (tape {TapeId}/{Basename}); old content queued for async cleanup",
                            newPathStr, targetNode.TapeId, removedBasename);
                        deleteTask = new ReadWriteTask { Action = EActionType.Delete, Path = removedBasename, TapeId = targetNode.TapeId };
                    }
                }

                // The node keeps its NodeId, so its _nodeToPath basename entry stays valid under
                // the new path.
                _fileSystemTree.Upsert(ref newPathStr, ref currentNode);
                _fileSystemTree.TryDelete(ref pathStr, out _);

                // oldTapePath holds the on-tape basename, not a user path, and is the source of
                // the tape rename below.
                if (currentNode.TapeId != 0 && _nodeToPath.TryGetValue(currentNode.NodeId, out var oldTape))
                {
                    oldTapePath = oldTape;
                }
            }

            // The cleanup-delete is queued outside the lock and never awaited.
            if (deleteTask != null)
            {
                try
                {
                    // The completion source is not kept anywhere, so the outcome of this cleanup
                    // is never observed here.
                    _taskQueue.Add((deleteTask, new TaskCompletionSource<ReadWriteTaskResult>(TaskCreationOptions.RunContinuationsAsynchronously)), CancellationToken.None);
                }
                catch (Exception e)
                {
                    Log.Warn(e, "Rename: failed to queue cleanup-delete for overwritten {Basename} — data orphaned on tape", deleteTask.Path);
                }
            }

            // Retarget any active WriteStream so the pending Release commits at the new name.
            var retargetedWrite = false;

            // Any write handle still aimed at the old path is moved to the new one, so its Release
            // commits under the new name.
            foreach (var writeEntry in _writeStreams)
            {
                if (writeEntry.Value.RealPath == pathStr && writeEntry.Value.TryUpdateRealPath(newPathStr))
                {
                    Log.Debug("Rename: retargeted active WriteStream for {Old} -> {New}", pathStr, newPathStr);
                    retargetedWrite = true;
                }
            }

            // A file not on tape yet needs no tape rename; its pending write commits at the
            // retargeted path.
            if (oldTapePath == null)
            {
                Log.Debug("Rename: {Path} not yet on tape; tree-only rename (retargeted={Retargeted})", pathStr, retargetedWrite);
                return LibC.F_OK;
            }

            // A null timeout means no bound is passed, and the returned outcome is ignored; the
            // result is read from operationTask below.
            runBlockingTapeTask(
                new ReadWriteTask { Action = EActionType.Rename, Path = oldTapePath, NewPath = newPathStr, TapeId = currentNode.TapeId },
                "Rename", pathStr, null, withdrawOnTimeout: false, null, out var operationTask);

            ReadWriteTaskResult result;
            try
            {
                // An exception from the queued rename becomes EIO. The tree has already moved by
                // this point.
                result = operationTask.GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                Log.Error(e, "[Rename:EIO] Error while renaming resource on tape: {TapeId} {Path}",
                    currentNode.TapeId, oldTapePath);
                return -LibC.EIO;
            }

            // A failed tape rename also reports EIO while the tree keeps the new path.
            if (!result.Success)
            {
                Log.Error("[Rename:EIO] Error while renaming resource on tape: {TapeId} {Path}",
                    result.TapeId, result.Path);
                return -LibC.EIO;
            }
        }

        return LibC.F_OK;
    }

    /// <summary>
    /// Reads from the lock cache, the data cache, the per-handle cached buffer or the read stream.
    /// </summary>
    public int Read(ReadOnlySpan<byte> path, ulong offset, Span<byte> buffer, ref FuseFileInfo fi)
    {
        var pathStr = pathToString(path);
        Log.Trace("Read: {Path} : handle={Handle}", pathStr, fi.fh);

        // The path must still resolve, and directories cannot be read.
        if (!TryGetNode(pathStr, out var node))
            return -LibC.ENOENT;

        if (node.IsDir)
            return -LibC.EISDIR; // definitely not supported

        // Lock path — serve from the lock cache file.
        if (_lockStreams.TryGetValue(fi.fh, out var lockCache))
        {
            try
            {
                // Each read seeks to the requested offset because FUSE reads may arrive at any
                // position.
                lockCache.Seek((long)offset, SeekOrigin.Begin);
                return lockCache.Read(buffer);
            }
            catch (Exception e)
            {
                Log.Error(e, "[Read:EIO] Lock cache read error for {Path}", pathStr);
                return -LibC.EIO;
            }
        }

        // Data-cache file.
        if (_dataCacheStreams.TryGetValue(fi.fh, out var dataCache))
        {
            try
            {
                // Data-cache reads go through readFromDataCache, and any exception it throws
                // becomes EIO.
                return readFromDataCache(dataCache, offset, buffer);
            }
            catch (Exception e)
            {
                Log.Error(e, "[Read:EIO] Data cache read error for {Path}", pathStr);
                return -LibC.EIO;
            }
        }

        // The whole file is held in memory for this handle, and reads are copied from it.
        if (_cachedReads.TryGetValue(fi.fh, out var cachedBuffer))
        {
            // Reading at or past the end returns 0, which FUSE treats as end of file.
            if (offset >= (ulong)cachedBuffer.Length)
                return 0;

            // With a 4096-byte buffer, a 10000-byte cached file and offset 8000, this copies
            // Min(4096, 2000) = 2000 bytes. The int cast of offset is within range because offset
            // is below the buffer length.
            var cachedChunkSize = (int)Math.Min(buffer.Length, cachedBuffer.Length - (long)offset);
            cachedBuffer.AsSpan((int)offset, cachedChunkSize).CopyTo(buffer);
            return cachedChunkSize;
        }

        // A handle found in none of the dictionaries has nothing to read from.
        if (!_readStreams.TryGetValue(fi.fh, out var readStream))
        {
            Log.Error("Cache file not found for node {NodeId}: {Path}", node.NodeId, pathStr);
            return -LibC.EBADF;
        }

        // The node's Size bounds the read, not the stream length.
        if (offset >= (ulong)node.Size)
            return 0;

        // Readable bytes from the seek position to EOF.
        var remaining = node.Size - (long)offset;
        // With Size 5000, offset 3000 and a 4096-byte buffer, remaining is 2000 and at most 2000
        // bytes are read.
        var chunkSize = (int)Math.Min(buffer.Length, remaining);

        try
        {
            readStream.Seek((long)offset, SeekOrigin.Begin);
            // The buffer is sliced, so the stream cannot return bytes past the node's Size.
            return readStream.Read(buffer[..chunkSize]);
        }
        catch (Exception e)
        {
            Log.Error(e, "[Read:EIO] Read Error");
            return -LibC.EIO;
        }
    }

    /// <summary>
    /// Lists the direct children of a directory from the in-memory zone tree.
    /// Returns -ENOENT for unknown paths, -ENOTDIR for files, -EIO if a tree operation fails.
    /// </summary>
    public int ReadDir(ReadOnlySpan<byte> path, ulong offset, ReadDirFlags flags, DirectoryContent content,
        ref FuseFileInfo fi)
    {
        // Any exception from a tree operation becomes EIO.
        try
        {
            var pathStr = pathToString(path);
            if (!TryGetNode(pathStr, out var node))
                return -LibC.ENOENT;
            if (!node.IsDir)
                return -LibC.ENOTDIR;

            // The dot entries are always added, whatever the directory holds.
            content.AddEntry(".");
            content.AddEntry("..");

            // ZoneTree key prefix for this directory's children (e.g. "/" -> "/", "/locks" -> "/locks/")
            var dirPrefix = pathStr.EndsWith('/') ? pathStr : pathStr + "/";

            // Seek to the prefix and iterate forward until a key no longer starts with it.
            using var zoneTreeIterator = _fileSystemTree.CreateIterator();
            // Child keys share the directory prefix, so iteration starts at the prefix and stops
            // at the first key that no longer carries it.
            zoneTreeIterator.Seek(ref dirPrefix);

            while (zoneTreeIterator.Next())
            {
                // Every key in the subtree is visited, grandchildren included, and those are
                // filtered out below.
                var key = zoneTreeIterator.CurrentKey;

                // Stop when we've passed the directory prefix
                if (!key.StartsWith(dirPrefix))
                    break;

                // Skip the directory entry itself (key == pathStr)
                if (key == pathStr)
                    continue;

                // Extract the child's immediate name (strip prefix, no '/' means direct child)
                var childName = key[dirPrefix.Length..];

                // Only direct children — no '/' means this is an immediate child, not a grandchild
                if (string.IsNullOrEmpty(childName) || childName.Contains('/'))
                    continue;

                // For dirPrefix "/a/", key "/a/b" yields "b", while "/a/b/c" yields "b/c" and was
                // skipped above.
                content.AddEntry(childName);
            }

            return 0;
        }
        catch (Exception e)
        {
            Log.Error(e, "[ReadDir:EIO] Error");
            return -LibC.EIO;
        }
    }

    /// <summary>
    /// Symlink creation is unsupported — returns -ENOSYS.
    /// </summary>
    public int SymLink(ReadOnlySpan<byte> path, ReadOnlySpan<byte> target)
    {
        Log.Trace("SymLink: {Path} -> {Target}", path.ToString(), target.ToString());
        // Always refused; no tree entry is created.
        return -LibC.ENOSYS;
    }
    
    /// <summary>
    /// Removes an empty directory from the zone tree.
    /// Returns: 0 / -ENOENT / -ENOTDIR / -ENOTEMPTY.
    /// </summary>
    public int RmDir(ReadOnlySpan<byte> path)
    {
        var pathStr = pathToString(path);
        Log.Info("RmDir: {Path}", pathStr);

        // Only an existing directory can be removed.
        if (!TryGetNode(pathStr, out var node))
            return -LibC.ENOENT;

        if (!node.IsDir)
            return -LibC.ENOTDIR;

        // Emptiness = no key exists under this dir's subtree.
        var dirPrefix = pathStr.TrimEnd('/') + "/";

        // The first key at or after the prefix decides: if it starts with the prefix, the
        // directory has a descendant. For "/a", the key "/a/x" makes it non-empty.
        using var iterator = _fileSystemTree.CreateIterator();
        iterator.Seek(ref dirPrefix);
        if (iterator.Next() && iterator.CurrentKey.StartsWith(dirPrefix))
            return -LibC.ENOTEMPTY;

        // Only the directory's own key is removed; a directory is only a tree entry here.
        _fileSystemTree.TryDelete(ref pathStr, out _);
        return 0;
    }

    /// <summary>
    /// Deletes a file from the zone tree and, if it is on tape, from the tape.
    /// The tree is inspected under lock; tape deletes run unlocked within one time budget;
    /// the node is removed after the tape confirms the delete. On a read-only tape the file
    /// is deleted virtually and its physical copy stays orphaned on tape.
    /// </summary>
    public int Unlink(ReadOnlySpan<byte> path)
    {
        var pathStr = pathToString(path);
        Log.Info("Unlink: {Path}", pathStr);

        // The first lookup decides whether the path is a lock path; tape files are re-resolved
        // under the lock below.
        if (!TryGetNode(pathStr, out var node))
            return -LibC.ENOENT;

        if (node.IsDir)
            return -LibC.EISDIR;

        // Lock cache path: unlinking from /locks/ only deletes the cache file.
        if (isLockPath(pathStr))
        {
            // A lock file exists only as a local cache file plus a tree entry, so both are removed
            // and tape is never touched.
            var cacheFile = lockCachePath(pathStr);
            try
            {
                if (File.Exists(cacheFile))
                    File.Delete(cacheFile);
            }
            catch (Exception e)
            {
                Log.Error(e, "[Unlink:EIO] Lock cache delete error for {Path}", pathStr);
                return -LibC.EIO;
            }
            // Runs only after the cache file was deleted or was already absent.
            _fileSystemTree.TryDelete(ref pathStr, out _);
            return 0;
        }

        string? tapePath;

        lock (_treeLock)
        {
            // Re-resolve: the node found above may have been replaced or removed
            // by a concurrent operation.
            if (!TryGetNode(pathStr, out node))
                return -LibC.ENOENT;

            if (node.IsDir)
                return -LibC.EISDIR;

            // A node with TapeId 0 or no known basename has no tape copy, so removing it from the
            // tree finishes the unlink.
            if (node.TapeId == 0 || !_nodeToPath.TryGetValue(node.NodeId, out tapePath))
            {
                // Not on tape or no known basename — tree-only delete.
                Log.Debug("Unlink: {Path} not on tape; tree-only delete", pathStr);
                _fileSystemTree.TryDelete(ref pathStr, out _);
                _nodeToPath.TryRemove(node.NodeId, out _);
                return 0;
            }

            // A file whose copy cannot be removed while its tape is offline is refused before any
            // change.
            if (refuseOfflineSupersede("Unlink", pathStr, node))
                return -LibC.EIO;

            // Tombstone instead of deleting when the copy's tape is offline.
            try
            {
                // A tombstone stands in for the delete, so the node can go from the tree right
                // away.
                if (tombstoneOfflineCopy("Unlink", pathStr, tapePath, node.TapeId))
                {
                    _fileSystemTree.TryDelete(ref pathStr, out _);
                    _nodeToPath.TryRemove(node.NodeId, out _);
                    return 0;
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "[Unlink:EIO] could not tombstone {Basename} of {Path} on its offline tape — nothing changed", tapePath, pathStr);
                return -LibC.EIO;
            }
        }

        // One budget for the whole delete sequence.
        var budget = Stopwatch.StartNew();

        // Parts first, then the file itself.
        if (node.IsPartialFileDescriptor)
        {
            // Counts parts actually processed, so a give-up can report how far it got.
            int partsRemoved = 0;

            List<PartInfo> descriptorParts;

            try
            {
                // Loading the part list uses the same time budget as the deletes that follow.
                descriptorParts = loadDescriptorParts(pathStr, tapePath, node.TapeId, unlinkRemaining(budget));
            }
            catch (Exception e)
            {
                Log.Error(e, "[Unlink:EIO] Failed to load descriptor for {Path}", pathStr);
                return -LibC.EIO;
            }

            // A null part list means the descriptor could not be read, and nothing is deleted.
            if (descriptorParts == null)
                return -LibC.EIO;

            // A part on an offline tape fails the whole unlink up front.
            var offlineLabel = offlinePartLabel(descriptorParts);

            // Checked before any part is deleted, so an offline tape never leaves a half-deleted
            // file.
            if (offlineLabel != null)
            {
                Log.Error("[Unlink:EIO] {Path}: part on tape {Label}, which is offline — insert it into the library and reload",
                    pathStr, offlineLabel);

                return -LibC.EIO;
            }

            // Parts are deleted one at a time, each with whatever budget is left.
            foreach (var part in descriptorParts)
            {
                // Resolve the part's current node under the tree lock before deleting unlocked.
                var partPath = part.Path;
                // The part's current node, if any, overrides the descriptor's path and tape with
                // the live basename and TapeId.
                ulong? partNodeId = null;
                uint partTapeId = part.TapeId;
                lock (_treeLock)
                {
                    if (TryGetNode(part.Path, out var partNode))
                    {
                        partNodeId = partNode.NodeId;
                        partTapeId = partNode.TapeId;
                        if (_nodeToPath.TryGetValue(partNode.NodeId, out var partTapeBasename))
                            partPath = partTapeBasename;
                    }
                }

                // Budget spent: the delete is not started.
                var left = unlinkRemaining(budget);
                // Withdrawn stays the outcome when the budget is already spent and no delete is
                // started.
                var outcome = EBlockingOutcome.Withdrawn;
                Task<ReadWriteTaskResult>? deletePart = null;

                if (left > TimeSpan.Zero)
                {
                    // Each part delete has its own late-completion handler, so a part that
                    // finishes after the wait is given up is still cleaned from the tree.
                    outcome = runBlockingTapeTask(
                        new ReadWriteTask { Action = EActionType.Delete, Path = partPath, TapeId = partTapeId },
                        "Unlink", pathStr, left, withdrawOnTimeout: true,
                        completion => latePartDeleteCompletion(completion, pathStr, part, partPath, partNodeId),
                        out deletePart);
                }

                // Any outcome other than Completed stops the unlink with EIO; parts already
                // deleted stay deleted.
                if (outcome != EBlockingOutcome.Completed || deletePart == null)
                {
                    if (partsRemoved > 0)
                    {
                        Log.Error("[Unlink:EIO] {Path}: gave up after {Timeout:F0}s with {Removed} of {Total} parts removed — the file is incomplete now; unlink it again to finish",
                            pathStr, UnlinkTimeout.TotalSeconds, partsRemoved, descriptorParts.Count);
                    }

                    return -LibC.EIO;
                }

                try
                {
                    var taskResult = deletePart.GetAwaiter().GetResult();
                    // A failed part delete is only logged; the loop continues and counts the part
                    // as processed.
                    if (!taskResult.Success)
                        Log.Warn("[Unlink] Failed to delete part {Part} (tape {TapeId})", part.Path, partTapeId);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "[Unlink:EIO] {Path}: deleting part {Part} (tape {TapeId}) failed after {Removed} of {Total} parts — unlink it again to finish", pathStr, part.Path, partTapeId, partsRemoved, descriptorParts.Count);
                    return -LibC.EIO;
                }

                // Only parts that have their own tree node need removing from the tree.
                if (partNodeId.HasValue)
                    removeNodeAfterTapeDelete(part.Path, partNodeId.GetValueOrDefault(), partPath, followRelocation: true);

                partsRemoved++;
            }
        }

        // Bounded wait: a delete that finishes later is handled by lateUnlinkCompletion.
        var nodeId = node.NodeId;
        // The file's own delete gets whatever time the parts left over; with none left, it is not
        // started.
        var remaining = unlinkRemaining(budget);
        var tapeOutcome = EBlockingOutcome.Withdrawn;
        Task<ReadWriteTaskResult>? operationTask = null;

        if (remaining > TimeSpan.Zero)
        {
            // The file's copy is deleted after all of its parts, under the same budget.
            tapeOutcome = runBlockingTapeTask(
                new ReadWriteTask { Action = EActionType.Delete, Path = tapePath, TapeId = node.TapeId },
                "Unlink", pathStr, remaining, withdrawOnTimeout: true,
                completion => lateUnlinkCompletion(completion, pathStr, nodeId, tapePath),
                out operationTask);
        }

        // Without a completed outcome there is no confirmation, so the tree is left unchanged.
        if (tapeOutcome != EBlockingOutcome.Completed || operationTask == null)
            return -LibC.EIO; // Withdrawn lands here too: no confirmation, no tree change

        ReadWriteTaskResult result;
        try
        {
            // An exception from the delete task leaves the node in the tree and reports EIO.
            result = operationTask.GetAwaiter().GetResult();
        }
        catch (Exception e)
        {
            Log.Error(e, "[Unlink:EIO] Error removing {Path} from tape {TapeId}", pathStr, node.TapeId);
            return -LibC.EIO;
        }

        if (!result.Success)
        {
            // Virtual deletion on read-only tape: physical delete impossible.
            // Remove from in-memory tree so the user sees consistent state.
            if (result.IsReadOnlyTapeFailure)
            {
                // A read-only tape cannot delete, so the node is removed from the tree while the
                // copy stays on tape.
                Log.Warn("[Unlink] Physical delete impossible — tape {TapeId} is read-only; performing virtual delete of {Path} (physical file orphaned on tape)",
                    node.TapeId, pathStr);
                removeNodeAfterTapeDelete(pathStr, nodeId, tapePath, followRelocation: true);
                return 0;
            }

            // Any other failure keeps the node and reports EIO.
            Log.Error("[Unlink:EIO] Error removing from tape: {TapeId}", result.TapeId);
            return -LibC.EIO;
        }

        // Tape confirms deletion — now safe to remove from in-memory cache
        removeNodeAfterTapeDelete(pathStr, nodeId, tapePath, followRelocation: true);
        // Reached only after the tape confirmed the delete and the node was removed.
        return 0;
    }

    /// <summary>Time left of the unlink budget; zero or negative once it is spent.</summary>
    private TimeSpan unlinkRemaining(Stopwatch budget) => UnlinkTimeout - budget.Elapsed;

    /// <summary>
    /// Outcome of the delete of a copy a newer write superseded. A failed delete on a read-only
    /// tape (or a failed delete whose tape is now offline) is tombstoned so the copy does not
    /// resurface at the next scan; any other failure leaves an orphan that is only reported.
    /// </summary>
    private void supersededCleanupFinished(Task<ReadWriteTaskResult> completion, string path, string oldBasename,
        uint oldTapeId, string? oldLabel, bool oldReadOnly, string newBasename)
    {
        if (completion.IsCompletedSuccessfully && completion.Result.Success)
        {
            Log.Info("Release: superseded {OldBasename} of {Path} deleted from tape {OldTapeId}/{OldTapeLabel} (now {NewBasename})",
                oldBasename, path, oldTapeId, oldLabel, newBasename);
            return;
        }

        if ((completion.IsCompletedSuccessfully && completion.Result.IsReadOnlyTapeFailure) || oldReadOnly)
        {
            // deleteFileFromTapeAsync tombstones read-only failures itself; this covers the case
            // where the delete never reached the tape.
            if (!string.IsNullOrEmpty(oldLabel) && !_tombstones.Contains(Path.GetFileName(oldBasename)))
                _tombstones.Add(Path.GetFileName(oldBasename), oldLabel);
            Log.Warn("Release: superseded {OldBasename} of {Path} stays on read-only tape {OldTapeId}/{OldTapeLabel} — tombstoned",
                oldBasename, path, oldTapeId, oldLabel);
            return;
        }

        Log.Warn(completion.Exception?.GetBaseException(),
            "Release: superseded {OldBasename} of {Path} could not be deleted from tape {OldTapeId}/{OldTapeLabel} — orphaned on tape; it is reported as a duplicate of {NewBasename} at the next scan",
            oldBasename, path, oldTapeId, oldLabel, newBasename);
        _health.RecordError("Release", oldLabel, null, $"superseded copy {oldBasename} of {path} orphaned on tape");
    }

    /// <summary>
    /// The delayed completion of a part delete whose wait was given up: removes the part's node
    /// once the tape delete has succeeded (or failed on a read-only tape).
    /// </summary>
    private void latePartDeleteCompletion(Task<ReadWriteTaskResult> completion, string pathStr, PartInfo part,
        string partPath, ulong? partNodeId)
    {
        if (!completion.IsCompletedSuccessfully)
        {
            Log.Warn(completion.Exception?.GetBaseException(),
                "Unlink: delayed delete of part {Part} of {Path} did not complete — the part stays", part.Path, pathStr);
            return;
        }

        var result = completion.Result;
        if (!result.Success && !result.IsReadOnlyTapeFailure)
        {
            Log.Warn("Unlink: delayed delete of part {Part} of {Path} failed — the part stays", part.Path, pathStr);
            return;
        }

        if (partNodeId is { } nodeId && removeNodeAfterTapeDelete(part.Path, nodeId, partPath, followRelocation: false))
            Log.Warn("Unlink: delayed delete of part {Part} of {Path} finished after the client got EIO", part.Path, pathStr);
    }

    /// <summary>
    /// The delayed completion of an unlink whose wait was given up: removes the node once the
    /// tape delete has succeeded (or failed on a read-only tape).
    /// </summary>
    private void lateUnlinkCompletion(
        Task<ReadWriteTaskResult> completion, string pathStr, ulong nodeId, string? tapePath)
    {
        // A faulted or cancelled delete leaves the node in place.
        if (!completion.IsCompletedSuccessfully)
        {
            Log.Warn(completion.Exception?.GetBaseException(),
                "Unlink: delayed delete of {Path} ({Basename}) did not complete — the file stays", pathStr, tapePath);

            return;
        }

        // Safe to read Result here, because the task completed successfully.
        var result = completion.Result;

        // A read-only failure counts as done, matching the virtual delete in Unlink.
        if (!result.Success && !result.IsReadOnlyTapeFailure)
        {
            Log.Warn("Unlink: delayed delete of {Path} ({Basename}) failed — the file stays", pathStr, tapePath);
            return;
        }

        // followRelocation is false here, unlike the synchronous path. The message is logged only when
        // removeNodeAfterTapeDelete returns true.
        if (removeNodeAfterTapeDelete(pathStr, nodeId, tapePath, followRelocation: false))
        {
            Log.Warn("Unlink: delayed delete of {Path} ({Basename}) finished after the client got EIO — the file is gone now", pathStr, tapePath);
        }
    }
}
