/*
 * Moves every live file off one tape so the tape can be formatted and reused, and tracks each
 * tape's progress through draining, drained, failed and formatting in a persistent state store
 * that survives the job. StartReclamation checks capacity, marks the tape draining and runs
 * runReclamationAsync in the background. Each file is read to a local staging file, checked
 * against its recorded SHA-256, written elsewhere, optionally read back and compared, and only
 * then swapped into the index under the tree lock. StartFormat then queues a Format task;
 * formatDrainedTapeAsync rechecks the state, formats the tape and clears all reclamation traces.
 * Public entry points serialize on _reclamationLock.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using NLog;
using ZoneTree;
using Tmds.Fuse;
using ZalreLor.Cache;
using ZalreLor.Integrity;
using ZalreLor.Library;
using Path = System.IO.Path;
using ZalreLor.Reclamation;


namespace ZalreLor;

public partial class FilesystemProvider : IFilesystemProvider, IFuseFileSystem, IDisposable
{
    /// <summary>
    /// A running (or last) reclamation drain — at most one per driver. Status polling goes through
    /// <see cref="FilesystemProvider.CurrentReclamation"/>.
    /// </summary>
    public ReclamationJob? CurrentReclamation
    {
        get
        {
            // Returns the job reference as stored, so callers may get a job that has already
            // finished; only FinishedUtc tells them apart.
            lock (_reclamationLock)
            {
                return _reclamationJob;
            }
        }
    }

    /// <summary>
    /// Overlays the reclamation state onto the discovery inventory: a tape under reclamation is shown
    /// with <c>IsDraining</c>.
    /// </summary>
    private void applyReclamationState()
    {
        lock (_tapes)
        {
            foreach (var tape in _tapes.Values)
            {
                var label = tape.Slot?.Label;
                // Any stored state record counts, including Failed, Drained and Formatting, so a
                // tape stays out of the write pool until the record is removed; unlabeled tapes
                // are always cleared to false.
                tape.IsDraining = label is { Length: > 0 } && _reclamationState.Get(label) is not null;
            }
        }
    }

    private TapeInventoryInfo findTape(string label)
    {
        // Callers inside _reclamationLock take _tapes second, so the lock order is always
        // reclamation lock, then tapes.
        lock (_tapes)
        {
            return _tapes.Values.FirstOrDefault(t => t.Slot?.Label == label)
                   ?? throw new InvalidOperationException($"tape {label} is not in the inventory");
        }
    }

    /// <summary>
    /// Starts draining a tape: its live files are moved to the other writable tapes in the background,
    /// and the tape is kept out of the write pool meanwhile.
    /// </summary>
    public ReclamationJob StartReclamation(string label, bool verify = true)
    {
        lock (_reclamationLock)
        {
            // Only one unfinished job may exist; a finished job stays in _reclamationJob and is
            // simply replaced.
            if (_reclamationJob is { FinishedUtc: null } running)
            {
                throw new InvalidOperationException($"reclamation of {running.Label} is already running");
            }

            var tape = findTape(label);
            if (tape.IsOffline)
            {
                throw new InvalidOperationException(
                    $"tape {label} is offline — insert it into the library and reload before reclaiming it");
            }

            // The state record, not IsDraining, shows a pending format, because formatting keeps
            // IsDraining true until it completes.
            if (_reclamationState.Get(label)?.Status == EReclamationStatus.Formatting)
            {
                throw new InvalidOperationException($"tape {label} is being formatted");
            }

            var liveBytes = collectLiveFiles(tape.Id).Sum(f => f.Bytes);
            ulong available;
            lock (_tapes)
            {
                // Only tapes that could receive the copies are counted: not this tape, not
                // read-only, not draining, not offline.
                available = _tapes.Values
                    .Where(t => t.Id != tape.Id && !t.IsReadOnly && !t.IsDraining && !t.IsOffline)
                    .Aggregate(0UL, (sum, t) => sum + t.FreeSpace);
            }

            // Live bytes plus 5% plus a fixed 1 GiB margin; for 2000 MiB live that is 2100 MiB +
            // 1024 MiB = 3124 MiB, which the other tapes must have free in total.
            var needed = (ulong)(liveBytes * 1.05) + 1024UL * 1024 * 1024;
            if (available < needed)
            {
                throw new InvalidOperationException(
                    $"not enough free space on other writable tapes for {label}: need ~{needed / (1024 * 1024)} MB, have {available / (1024 * 1024)} MB");
            }

            // IsDraining and the stored state are set before the job starts, so writes stop
            // targeting this tape before any file is copied.
            tape.IsDraining = true;
            _reclamationState.Set(label, EReclamationStatus.Draining, null);
            var job = new ReclamationJob { Label = label, TapeId = tape.Id, Verify = verify };
            _reclamationJob = job;
            Log.Warn("Reclamation: draining tape {Label} (tapeId={TapeId}, ~{LiveMB} MB live, verify={Verify})",
                label, tape.Id, liveBytes / (1024 * 1024), verify);
            // Fire-and-forget: runReclamationAsync catches every exception and stamps FinishedUtc
            // in its finally block, so the single-job guard is always released.
            Task.Run(() => runReclamationAsync(job));
            return job;
        }
    }

    public bool CancelReclamation()
    {
        lock (_reclamationLock)
        {
            var job = _reclamationJob;
            if (job is null || job.FinishedUtc is not null)
            {
                return false;
            }

            // Only signals the token; the loop checks it between files and the tape tasks receive
            // it, so the job ends with status Cancelled rather than stopping here.
            job.Cts.Cancel();
            return true;
        }
    }

    /// <summary>Returns a tape under reclamation to the write pool without formatting it.</summary>
    public void AbortReclamation(string label)
    {
        lock (_reclamationLock)
        {
            // A job for another label does not block this call; only a running drain of the same
            // tape does.
            if (_reclamationJob is { FinishedUtc: null } job && job.Label == label)
            {
                throw new InvalidOperationException($"reclamation of {label} is running — cancel it first");
            }

            if (_reclamationState.Get(label)?.Status == EReclamationStatus.Formatting)
            {
                throw new InvalidOperationException($"tape {label} is being formatted");
            }

            // findTape throws for an unknown label before the state record is touched, so an
            // unknown label leaves the store unchanged.
            findTape(label).IsDraining = false;
            _reclamationState.Remove(label);
            Log.Warn("Reclamation: tape {Label} returned to the write pool without formatting", label);
        }
    }

    private async Task runReclamationAsync(ReclamationJob job)
    {
        var ct = job.Cts.Token;
        try
        {
            // Files go in the order of the timestamp parsed from their basename, oldest first;
            // basenames without a timestamp sort last, and ties are broken by ordinal basename so
            // the order is repeatable.
            var files = collectLiveFiles(job.TapeId)
                .OrderBy(f => TapeReadOrder.TryParseTimestamp(f.Basename) ?? long.MaxValue)
                .ThenBy(f => f.Basename, StringComparer.Ordinal)
                .ToList();
            job.TotalFiles = files.Count;

            foreach (var file in files)
            {
                ct.ThrowIfCancellationRequested();
                // A return of 0 means the file no longer referenced this tape or changed during
                // the move, so it counts as skipped; a throw ends the whole job.
                var moved = await relocateFileAsync(job, file, ct);
                if (moved > 0)
                {
                    job.MovedFiles++;
                    job.MovedBytes += moved;
                }
                else
                {
                    job.SkippedFiles++;
                }
            }

            // Success is judged by a fresh count rather than the loop counters, so any file that
            // still references the tape turns the result into Failed.
            var remaining = collectLiveFiles(job.TapeId).Count;
            if (remaining == 0)
            {
                job.Status = "Drained";
                _reclamationState.Set(job.Label, EReclamationStatus.Drained, null);
                Log.Warn("Reclamation: tape {Label} drained — {Moved} files ({MB} MB) moved; it can now be formatted",
                    job.Label, job.MovedFiles, job.MovedBytes / (1024 * 1024));
                return;
            }

            job.Status = "Failed";
            job.Error = $"{remaining} files still reference the tape (written while draining?) — run again";
            _reclamationState.Set(job.Label, EReclamationStatus.Failed, job.Error);
            Log.Warn("Reclamation: tape {Label} — {Error}", job.Label, job.Error);
        }
        catch (OperationCanceledException)
        {
            job.Status = "Cancelled";
            // The state stays Draining with a "cancelled" note, so the tape remains excluded from
            // writes and can be drained again or returned with AbortReclamation.
            _reclamationState.Set(job.Label, EReclamationStatus.Draining, "cancelled");
            Log.Warn("Reclamation: tape {Label} cancelled after {Moved}/{Total} files — still excluded from writes",
                job.Label, job.MovedFiles, job.TotalFiles);
        }
        catch (Exception ex)
        {
            job.Status = "Failed";
            job.Error = ex.Message;
            // A Failed record also keeps the tape excluded, since applyReclamationState treats any
            // record as draining.
            _reclamationState.Set(job.Label, EReclamationStatus.Failed, ex.Message);
            Log.Error(ex, "Reclamation: tape {Label} failed after {Moved}/{Total} files — still excluded from writes",
                job.Label, job.MovedFiles, job.TotalFiles);
        }
        finally
        {
            // Stamped on every exit path after the status is set; a non-null FinishedUtc is what
            // StartReclamation, CancelReclamation and StartFormat read as finished.
            job.FinishedUtc = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Copies one live file off the draining tape through a local staging file and switches the index
    /// to the new copy. Returns the moved byte count (at least 1), or 0 when the file was skipped.
    /// </summary>
    private async Task<long> relocateFileAsync(ReclamationJob job, LiveTapeFile file, CancellationToken ct)
    {
        // Cheap pre-check before any tape I/O; switchToRelocatedCopy repeats it under the lock
        // just before the index changes.
        if (!stillReferences(file))
        {
            return 0;
        }

        // A GUID name with CreateNew gives each move its own staging file and never overwrites
        // one; the finally block removes both files whatever happens.
        var staging = Path.Combine(_temporaryDirectory.FullName, $"reclaim_{Guid.NewGuid():N}.tmp");
        var verifyCopy = staging + ".verify";
        try
        {
            await using (var fs = new FileStream(staging, System.IO.FileMode.CreateNew, FileAccess.ReadWrite))
            {
                var read = await ExecuteTaskAsync(new ReadWriteTask
                {
                    Action = EActionType.Read, TapeId = file.TapeId, Path = file.Basename, DataStream = fs
                }, ct);
                if (!read.Success)
                {
                    throw new IOException($"reading {file.Path} ({file.Basename}) from {job.Label} failed");
                }
            }

            // The staged length becomes the ExpectedLength of the write and the returned byte
            // count.
            var length = new FileInfo(staging).Length;
            var hash = await sha256Async(staging, ct);
            var expectedHash = file.Descriptor.Sha256;
            // Only descriptors that carry a SHA-256 are checked; others are copied as read, and
            // the computed hash is still used for the read-back comparison.
            if (expectedHash is not null && !ContentHash.Matches(expectedHash, Convert.ToHexString(hash)))
            {
                throw new ContentHashMismatchException($"{file.Path} ({file.Basename}) read from {job.Label}",
                    expectedHash, Convert.ToHexString(hash).ToLowerInvariant());
            }

            // The index metadata, including timestamps and the original hash, travels with the
            // write as RelocatedDescriptor, so the new copy describes the same file.
            var descriptor = new FileDescriptor
            {
                Path = file.Path,
                Size = file.Descriptor.Size,
                ModificationTime = file.Descriptor.ModificationTime,
                AccessTime = file.Descriptor.AccessTime,
                ChangeTime = file.Descriptor.ChangeTime,
                IsPartialFileDescriptor = file.Descriptor.IsPartialFileDescriptor,
                Sha256 = file.Descriptor.Sha256,
            };

            ReadWriteTaskResult written;
            await using (var fs = new FileStream(staging, System.IO.FileMode.Open, FileAccess.Read))
            {
                written = await ExecuteTaskAsync(new ReadWriteTask
                {
                    Action = EActionType.Write,
                    Path = descriptor.Path,
                    DataStream = fs,
                    ExpectedLength = (ulong)length,
                    IsPartialFileDescriptor = descriptor.IsPartialFileDescriptor,
                    TotalFileSize = descriptor.IsPartialFileDescriptor ? descriptor.Size : 0UL,
                    RelocatedDescriptor = descriptor,
                }, ct);
            }

            // The write must report both a target tape and a basename, since these become the new
            // index entry.
            if (!written.Success || written.TapeId == 0 || string.IsNullOrEmpty(written.Path))
            {
                throw new IOException($"writing the new copy of {file.Path} failed");
            }

            // The target is chosen by the write path, not here, so this guards the drain's goal
            // that nothing new lands on the tape being emptied.
            if (written.TapeId == file.TapeId)
            {
                throw new InvalidOperationException($"new copy of {file.Path} landed on the draining tape");
            }

            if (job.Verify)
            {
                await using (var fs = new FileStream(verifyCopy, System.IO.FileMode.CreateNew, FileAccess.ReadWrite))
                {
                    var readBack = await ExecuteTaskAsync(new ReadWriteTask
                    {
                        Action = EActionType.Read, TapeId = written.TapeId, Path = written.Path, DataStream = fs
                    }, ct);
                    if (!readBack.Success)
                    {
                        throw new IOException($"reading back the new copy of {file.Path} failed");
                    }
                }

                var verifyHash = await sha256Async(verifyCopy, ct);
                // Compares the staged bytes' hash with the read-back hash; on mismatch the new
                // copy is deleted and the file fails the job with its index untouched.
                if (!CryptographicOperations.FixedTimeEquals(hash, verifyHash))
                {
                    await deleteCopyAsync(written.TapeId, written.Path);
                    throw new IOException($"verification of the new copy of {file.Path} failed (checksum mismatch)");
                }
            }

            // Returning false means the file was moved, renamed or rewritten after the pre-check;
            // the orphaned new copy is removed and the file counts as skipped.
            if (!switchToRelocatedCopy(file, written.TapeId, written.Path))
            {
                Log.Info("Reclamation: {Path} changed while being moved — dropping the new copy", file.Path);
                await deleteCopyAsync(written.TapeId, written.Path);
                return 0;
            }

            // The old basename is recorded as a tombstone under this label; formatDrainedTapeAsync
            // clears all tombstones for the label.
            _tombstones.Add(file.Basename, job.Label);
            dropFromInventoryCache(job.Label, file.Basename);
            Log.Debug("Reclamation: moved {Path} ({Bytes} bytes) {Old}@{From} → {New}@{To}",
                file.Path, length, file.Basename, job.Label, written.Path, written.TapeId);
            // A zero-length file still returns 1 so the caller counts it as moved and not skipped.
            return Math.Max(1L, length);
        }
        finally
        {
            try
            {
                // Cleanup errors are ignored so they cannot hide the move's real result; the
                // verify file may never have been created.
                File.Delete(staging);
            }
            catch
            {
            }

            try
            {
                File.Delete(verifyCopy);
            }
            catch
            {
            }
        }
    }

    private bool stillReferences(LiveTapeFile file)
    {
        lock (_treeLock)
        {
            // All of these must hold: the path still resolves to the same node, that node still
            // sits on the draining tape, and its mapped name still ends in the old basename.
            return TryGetNode(file.Path, out var node) && node.NodeId == file.NodeId && node.TapeId == file.TapeId &&
                   _nodeToPath.TryGetValue(node.NodeId, out var current) &&
                   Path.GetFileName(current) == file.Basename;
        }
    }

    private bool switchToRelocatedCopy(LiveTapeFile file, uint newTapeId, string newBasename)
    {
        // The same re-check and the update run under one hold of _treeLock, so no other change can
        // slip in between; the nested lock in stillReferences re-enters the same monitor.
        lock (_treeLock)
        {
            if (!stillReferences(file) || !TryGetNode(file.Path, out var node))
            {
                return false;
            }

            node.TapeId = newTapeId;
            _fileSystemTree.Upsert(file.Path, node);
            // The node now maps to the new basename, which later stillReferences calls compare
            // against.
            _nodeToPath[node.NodeId] = newBasename;
            recordRelocation(file.Basename, newBasename);
            return true;
        }
    }

    private async Task deleteCopyAsync(uint tapeId, string basename)
    {
        try
        {
            // Best effort: a failed delete is only logged and leaves an unreferenced copy on the
            // target tape.
            await ExecuteTaskAsync(new ReadWriteTask { Action = EActionType.Delete, TapeId = tapeId, Path = basename });
        }
        catch (Exception ex)
        {
            Log.Warn(ex, "Reclamation: could not delete unused copy {Basename} on tape {TapeId}", basename, tapeId);
        }
    }

    private void dropFromInventoryCache(string label, string basename)
    {
        try
        {
            var cached = _inventoryCache.Get(label);
            // Nothing to do when no manifest is cached or it already lacks the basename.
            if (cached is null || !cached.Basenames.Contains(basename))
            {
                return;
            }

            // The entry is rebuilt with every field copied and only the basename list filtered,
            // then stored with Put; failures are only logged because the move itself has already
            // been committed.
            _inventoryCache.Put(new CachedTapeInventory
            {
                Label = cached.Label,
                SchemaVersion = cached.SchemaVersion,
                ScannedAtUnix = cached.ScannedAtUnix,
                FreeSpace = cached.FreeSpace,
                TotalSpace = cached.TotalSpace,
                IsReadOnly = cached.IsReadOnly,
                Basenames = cached.Basenames.Where(b => b != basename).ToList(),
                VolumeUuid = cached.VolumeUuid,
            });
        }
        catch (Exception ex)
        {
            Log.Warn(ex, "Reclamation: could not update the inventory cache of {Label}", label);
        }
    }

    private static async Task<byte[]> sha256Async(string path, CancellationToken ct)
    {
        // A 1 MiB buffer with asynchronous I/O lets large staged files be hashed in big reads, and
        // the token lets cancellation stop the hash.
        await using var fs = new FileStream(path, System.IO.FileMode.Open, FileAccess.Read, FileShare.Read,
            1024 * 1024, true);
        return await SHA256.HashDataAsync(fs, ct);
    }

    /// <summary>
    /// Queues formatting of a drained tape; the label has to be repeated as confirmation.
    /// </summary>
    public void StartFormat(string label, string confirmLabel)
    {
        lock (_reclamationLock)
        {
            // The label must be repeated exactly, case included, before any state is checked.
            if (!string.Equals(label, confirmLabel, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "formatting needs confirm=<label> repeating the tape label");
            }

            if (_reclamationJob is { FinishedUtc: null } job && job.Label == label)
            {
                throw new InvalidOperationException($"reclamation of {label} is still running");
            }

            var state = _reclamationState.Get(label);
            if (state?.Status != EReclamationStatus.Drained)
            {
                throw new InvalidOperationException($"tape {label} is not drained");
            }

            var tape = findTape(label);
            if (tape.IsOffline)
            {
                throw new InvalidOperationException(
                    $"tape {label} is offline — insert it into the library and reload before formatting it");
            }

            // Live files are recounted even though the state says Drained, since files may have
            // come to reference the tape since the drain ended.
            var liveFiles = collectLiveFiles(tape.Id).Count;
            if (liveFiles > 0)
            {
                throw new InvalidOperationException($"tape {label} still holds {liveFiles} live files");
            }

            // Formatting is stored before the task is queued; formatDrainedTapeAsync refuses to
            // run without it, and StartReclamation and AbortReclamation refuse while it is set.
            _reclamationState.Set(label, EReclamationStatus.Formatting, null);
            Task.Run(async () =>
            {
                try
                {
                    var result = await ExecuteTaskAsync(
                        new ReadWriteTask { Action = EActionType.Format, TapeId = tape.Id });
                    if (!result.Success)
                    {
                        throw new IOException("format task reported failure");
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Reclamation: formatting tape {Label} failed", label);
                    // On failure the tape goes back to Drained with the error as its note, so the
                    // format can be requested again; IsDraining stays true throughout.
                    _reclamationState.Set(label, EReclamationStatus.Drained,
                        "format failed: " + ex.Message);
                }
            });
        }
    }

    /// <summary>
    /// Formats a drained tape on the given drive and returns it to the write pool with fresh capacity
    /// figures, an empty cached manifest and its tombstones cleared.
    /// </summary>
    private async Task formatDrainedTapeAsync(DriveSlot drive, ReadWriteTask task,
        CancellationToken cancellationToken)
    {
        TapeInventoryInfo tape;
        lock (_tapes)
        {
            var found = _tapes.Values.FirstOrDefault(t => t.Id == task.TapeId);
            if (found is null)
            {
                throw new Exception($">{task.TapeId}< Tape not found");
            }

            tape = found;
        }

        // Tape state, cache and tombstones are all keyed by label, so a tape without one cannot be
        // handled here.
        if (tape.Slot?.Label is not string label)
        {
            throw new InvalidOperationException("tape without label");
        }

        // Both markers must agree: the tape is still draining in memory and the stored state is
        // Formatting, which only StartFormat sets.
        if (!tape.IsDraining ||
            _reclamationState.Get(label)?.Status != EReclamationStatus.Formatting)
        {
            throw new InvalidOperationException(
                $"refusing to format {label}: not drained through reclamation");
        }

        // Recounted right before the destructive step, since files could have come to reference
        // the tape after StartFormat checked.
        var liveFiles = collectLiveFiles(tape.Id).Count;
        if (liveFiles > 0)
        {
            throw new InvalidOperationException(
                $"refusing to format {label}: {liveFiles} files still reference it");
        }

        if (!await drive.LoadTapeAsync(_controller, tape, cancellationToken))
        {
            throw new TapeSwitchingException();
        }

        // FormatAsync returns the mount point of the fresh filesystem, which is then queried for
        // capacity.
        tape.MountingPoint = await _controller.FormatAsync(drive, tape.Slot, cancellationToken);

        // fresh tape, fresh capacity figures and an empty cached manifest
        var info = LinuxFilesystemInfo.GetFilesystemInfo(tape.MountingPoint);
        // If the query fails, the capacity figures from before the format are kept and written
        // into the cache as they are.
        if (info.success)
        {
            tape.FreeSpace = info.availableBytes;
            tape.TotalSpace = info.totalBytes;
            tape.IsReadOnly = info.isReadOnly;
        }

        // An empty manifest with the current scan time stands in for a rescan; the known volume
        // UUID is carried over under the same label.
        _inventoryCache.Put(new CachedTapeInventory
        {
            Label = label,
            SchemaVersion = 1,
            ScannedAtUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            FreeSpace = tape.FreeSpace,
            TotalSpace = tape.TotalSpace,
            IsReadOnly = tape.IsReadOnly,
            Basenames = new List<string>(),
            VolumeUuid = knownVolumeUuid(label),
        });
        volumeRescanned(label);
        // Cleanup runs only after a successful format: tombstones, then the draining flag, then
        // the state record; any earlier throw leaves the state at Formatting.
        var removed = _tombstones.RemoveForLabel(label);
        tape.IsDraining = false;
        _reclamationState.Remove(label);
        Log.Warn("Reclamation: tape {Label} formatted and returned to the write pool " +
                 "({Tombstones} tombstones cleared, free={Free})", label, removed, tape.FreeSpace);
    }
}
