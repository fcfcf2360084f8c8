/*
 * Turns the provider's shutdown into one pass and routes each queued read, write, delete, rename,
 * truncate, format or inspect job to either a local cache directory or a tape in a drive.
 * StopAsync detaches the drives from the task queue, cancels all waiting jobs, empties the path
 * tree and node map, disposes the lock streams, can unload tapes, and then makes sure a root
 * directory exists. processTask runs one job on a drive and fills a ReadWriteTaskResult for the
 * caller. A TapeId of uint.MaxValue marks a file kept in the cache directory rather than on tape.
 * Its cached name is the 40-character lowercase hex SHA-1 of a path.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using ZoneTree;
using Tmds.Fuse;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ZalreLor.Library;
using System.Collections.Generic;
using System.Threading;
using System;

namespace ZalreLor;

public partial class FilesystemProvider : IFilesystemProvider, IFuseFileSystem, IDisposable
{
    public async Task StopAsync(bool unloadTapes, bool resetLibrary)
    {
        // Best-effort: unload any tapes that are currently in drives.
        DriveSlot[] drivesCopy;
        // The drives are copied and cleared under the same lock, and the queue is handed an empty
        // drive set, so the queue has no drive to give new work to while shutdown runs.
        lock (_drives)
        {
            drivesCopy = _drives.ToArray();
            _drives.Clear();
            _taskQueue.SetDrives(Array.Empty<DriveSlot>());
        }

        // Drain the entire task queue and cancel their pending TCS futures now.
        var drained = _taskQueue.DrainAll();
        // Each drained job's waiter gets a cancellation instead of a result, so no caller stays
        // blocked on a job that will never run.
        foreach (var item in drained)
            item.Tcs.TrySetCanceled();
        if (drained.Count > 0)
        {
            Log.Warn("StopAsync: drained {Count} queued tasks (drives removed)", drained.Count);
        }

        // When no root exists, the counter is reset so that a root built below gets NodeId 1, because
        // Interlocked.Increment turns 0 into 1.
        if (!_fileSystemTree.ContainsKey("/")) Interlocked.Exchange(ref _nodeId, 0);

        var listOfItems = new List<string>();

        using (var iterator = _fileSystemTree.CreateIterator())
        {
            // All keys are gathered first and deleted afterwards, so nothing is removed while the
            // iterator is open. The root key is skipped and survives the clear.
            while (iterator.Next())
            {
                if (iterator.CurrentKey.Equals("/")) continue;

                listOfItems.Add(iterator.CurrentKey);
            }
        }

        // We are cleaning the cached files structure
        foreach (var item in listOfItems)
        {
            var localItem = item;
            _fileSystemTree.TryDelete(ref localItem, out _);
        }

        _nodeToPath.Clear();

        // Dispose cached lock streams before draining the tapes.
        foreach (var kvp in _lockStreams)
        {
            try { kvp.Value.Dispose(); }
            catch (Exception ex) { Log.Warn(ex, "StopAsync: failed to dispose lock stream"); }
        }
        _lockStreams.Clear();

        // Draining all tapes
        await Task.WhenAll(unloadTapes
            ? drivesCopy.Where(drive => drive.Tape != null && drive.Tape.IsLoaded).Select(async drive =>
            {
                var tape = drive.Tape!;
                // A failed unload is logged and not rethrown, so one failing drive neither stops
                // the others nor fails StopAsync. The tape keeps its loaded state and mounting
                // point in that case. CancellationToken.None means the unload is never cut short
                // by cancellation.
                try
                {
                    Log.Info("StopAsync: unloading tape {TapeId} from drive {DriveId}", tape.Id, drive.Id);
                    await _controller.UnloadDriveAsync(drive, CancellationToken.None);
                    tape.IsLoaded = false;
                    tape.MountingPoint = null;
                    Log.Info("StopAsync: tape {TapeId} unloaded successfully", tape.Id);
                }
                catch (Exception ex2)
                {
                    Log.Error(ex2, "StopAsync: failed to unload tape {TapeId} from drive {DriveId}", tape.Id, drive.Id);
                }
            })
            : []);

        // Recreating root directory if missing
        if (!_fileSystemTree.ContainsKey("/"))
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var root = new FileNode
            {
                NodeId = (ulong)Interlocked.Increment(ref _nodeId),
                IsDir = true,
                Size = 4096,
                AccessTime = now,
                ModificationTime = now,
                ChangeTime = now,
                LinkCount = 2
            };
            var key = "/";
            _fileSystemTree.Upsert(ref key, ref root);

            // Recreate Lto Slots if possible
            if (resetLibrary) await _controller.ResetAsync();
        }
    }

    private async ValueTask<ReadWriteTaskResult> processFileActionAsync(DriveSlot drive, ReadWriteTask task, TaskCompletionSource<ReadWriteTaskResult> tcs, CancellationToken cancellationToken)
    {
        // Success stays false unless a branch sets it, so a cache rename or truncate whose file is
        // missing ends with an unsuccessful result and no exception.
        var result = new ReadWriteTaskResult();

        switch (task.Action)
        {
            case EActionType.NoOp:
                break;

            case EActionType.Read:
                if (task.TapeId == uint.MaxValue) //Taśma ustawiona na ffffffff
                {
                    // The cached name is the SHA-1 of the UTF-8 path. BitConverter gives
                    // "AB-CD-…", and removing the dashes and lowercasing leaves 40 hex characters.
                    var hashBytes = SHA1.HashData(Encoding.UTF8.GetBytes(task.Path));
                    var filename = BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
                    var cachedFile = Path.Combine(_temporaryDirectory.FullName, filename);

                    Log.Debug("Reading file from cache: {Path} -> {File}", task.Path, cachedFile);

                    // A missing cache file is created empty first, so reading an unknown cached
                    // path gives zero bytes and does not throw.
                    if (!File.Exists(cachedFile))
                    {
                        await using (var created = File.OpenWrite(cachedFile))
                        {
                            created.SetLength(0);
                        }
                    }
                    await using (var cached = File.OpenRead(cachedFile))
                    {
                        // The copy starts at position 0. The stream is then rewound and cut to the
                        // cached length, so bytes left over from longer earlier data are dropped.
                        // For example, a 10-byte cache file read into a 64-byte stream leaves a
                        // 10-byte stream.
                        task.DataStream!.Seek(0, SeekOrigin.Begin);
                        await cached.CopyToAsync(task.DataStream!, cancellationToken);
                        task.DataStream!.Seek(0, SeekOrigin.Begin);
                        task.DataStream!.SetLength(cached.Length); // Adjusting the buffer stream to reflect file length (null byte trick)
                        result.Success = true;
                    }
                    break;
                }
                await readFileFromTapeAsync(drive, task, tcs, result, cancellationToken);
                break;
            case EActionType.Write:
                // Paths starting with LockPathPrefix are stored only in the cache directory and
                // never reach a tape.
                if (task.Path.StartsWith(LockPathPrefix))
                {
                    var hashBytes = SHA1.HashData(Encoding.UTF8.GetBytes(task.Path));
                    var filename = BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
                    var cachedFile = Path.Combine(_temporaryDirectory.FullName, filename);

                    // File.OpenWrite does not truncate. Without this delete, writing 5 bytes over
                    // an older 20-byte file would keep the old bytes 5 to 19.
                    if (File.Exists(cachedFile)) File.Delete(cachedFile); // Clearing lock state to overwrite file in cache

                    Log.Debug("Writing file to cache: {Path} -> {File}", task.Path, cachedFile);

                    await using (var cached = File.OpenWrite(cachedFile))
                    {
                        task.DataStream!.Seek(0, SeekOrigin.Begin);
                        await task.DataStream!.CopyToAsync(cached, cancellationToken);
                        result.Success = true;
                        // The caller gets the hashed file name and the uint.MaxValue tape id. The
                        // cache delete, rename and truncate branches below join task.Path to the
                        // directory as is, so they expect this hashed name rather than the
                        // original path.
                        result.Path = filename;    // Just humble hint where to find file
                        result.TapeId = uint.MaxValue; //Empty tape interpretation as a flag
                    }
                    break;
                }
                await writeFileToTapeAsync(drive, task, tcs, result, cancellationToken);
                break;
            case EActionType.Delete:
                if (task.TapeId == uint.MaxValue)
                {
                    var cachedFile = Path.Combine(_temporaryDirectory.FullName, task.Path);
                    Log.Debug("Deleting file from cache: {Path} -> {File}", task.Path, cachedFile);
                    if (File.Exists(cachedFile))
                    {
                        File.Delete(cachedFile);
                    }
                    result.Success = true;
                    break;
                }
                await deleteFileFromTapeAsync(drive, task, tcs, result, cancellationToken);
                break;
            case EActionType.Rename:
                if (task.TapeId == uint.MaxValue) // Pliki lokalne w tymczasowym katalogu
                {
                    var renamedFile = Path.Combine(_temporaryDirectory.FullName, task.Path);

                    if (!File.Exists(renamedFile)) break;

                    // ujednolicenie rozmiarów nazw do 40 chars
                    var hashBytes = SHA1.HashData(Encoding.UTF8.GetBytes(task.NewPath));
                    var filename = BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
                    var cachedFile = Path.Combine(_temporaryDirectory.FullName, filename);
                    Log.Debug("Renaming file in cache: {Old} -> {New}", renamedFile, cachedFile);
                    File.Move(renamedFile, cachedFile, true);
                    result.Success = true;
                    break;
                }
                await renameFileOnTapeAsync(drive, task, tcs, result, cancellationToken);
                break;
            case EActionType.Truncate:
                if (task.TapeId == uint.MaxValue)
                {
                    var truncatedFile = Path.Combine(_temporaryDirectory.FullName, task.Path);

                    if (!File.Exists(truncatedFile)) break;

                    await using (var cached = new FileStream(truncatedFile, FileMode.Open, FileAccess.Write))
                    {
                        // ExpectedLength is unsigned, and values above long.MaxValue cannot be
                        // passed to SetLength, so they are rejected before the cast.
                        if (task.ExpectedLength > long.MaxValue)
                            throw new OverflowException("ulong za duży dla long");
                        var newLength = (long)task.ExpectedLength;
                        cached.SetLength(newLength);
                        result.Success = true;
                    }
                    break;
                }

                TapeInventoryInfo? tape;
                // The tape is looked up by Id under the _tapes lock. An unknown Id fails the job
                // before any drive work starts.
                lock (_tapes)
                {
                    tape = _tapes.Values.FirstOrDefault(t => t.Id == task.TapeId);

                    if (tape == null)
                        throw new Exception(">" + task.TapeId + "< Tape not found");
                }

                // Wait until the correct drive holds our tape
                if (!await drive.LoadTapeAsync(_controller, tape, cancellationToken))
                    throw new TapeSwitchingException();

                // After truncating on tape, the descriptor is refreshed from the tape so the
                // cached metadata matches the new length.
                await drive.TruncateAsync(task.Path, task.ExpectedLength, cancellationToken);
                await refreshDescriptorFromTapeAsync(drive, task.Path, cancellationToken);
                result.Success = true;
                break;

            case EActionType.Format:
                // The result reports the job's TapeId so the caller can tell which tape was
                // formatted or inspected.
                await formatDrainedTapeAsync(drive, task, cancellationToken);
                result.Success = true;
                result.TapeId = task.TapeId;
                break;

            case EActionType.Inspect:
                await runInspectionAsync(drive, task, cancellationToken);
                result.Success = true;
                result.TapeId = task.TapeId;
                break;

            default:
                // An action value outside the handled set fails the job with an exception instead
                // of returning an empty result.
                throw new ArgumentOutOfRangeException();
        }

        return result;
    }
}
