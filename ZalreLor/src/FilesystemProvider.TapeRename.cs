/*
 * Runs a queued rename on tape: it finds the task's tape by id, loads that tape into the drive,
 * resolves the file's current path from the tree, then renames on tape and reloads the descriptor.
 * Tree cleanup runs only when a node was found. Also holds tape state names, a blocking outcome
 * enum and a delegate that edits a file node in place.
 */
using NLog;
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using System.Threading.Tasks;
using ZoneTree;
using ZoneTree.Comparers;
using ZoneTree.Serializers;

using Tmds.Fuse;
using Tmds.Linux;
using ZalreLor.Library;
using static ZalreLor.FilesystemProvider;
using static ZalreLor.LinuxFilesystemInfo;

namespace ZalreLor;

public partial class FilesystemProvider : IFilesystemProvider, IFuseFileSystem, IDisposable
{
    /// <summary>
    /// Renames a file on the tape that holds it, refreshes its descriptor from the tape
    /// and drops the old path from the file system tree.
    /// </summary>
    private async ValueTask renameFileOnTapeAsync(DriveSlot drive, ReadWriteTask task, TaskCompletionSource<ReadWriteTaskResult> tcs, ReadWriteTaskResult result, CancellationToken cancellationToken)
    {
        TapeInventoryInfo tape;
        lock (_tapes)
        {
            // Matching is by TapeId over all inventory entries; the first match wins, and no match
            // throws.
            tape = _tapes.Values.FirstOrDefault(x => x.Id == task.TapeId)
                ?? throw new Exception(">" + task.TapeId + "< Tape not found");
        }

        // A false load means the drive could not switch to this tape, so the task stops before any
        // rename.
        if (!await drive.LoadTapeAsync(_controller, tape, cancellationToken))
        {
            throw new TapeSwitchingException();
        }

        var fileLogPath = task.Path;
        // Zero means "no node found" and turns off the tree cleanup below.
        ulong fileLoggingId = 0;
        lock (_treeLock)
        {
            // Both the node and its reverse path entry must exist; otherwise the task's own path
            // is used as given.
            if (TryGetNode(task.Path, out var fileNode) && _nodeToPath.TryGetValue(fileNode.NodeId, out var nodePath))
            {
                fileLogPath = nodePath;
                fileLoggingId = fileNode.NodeId;
            }
        }

        await drive.RenameAsync(fileLogPath, task.NewPath, cancellationToken);
        // The descriptor is reread through the drive after the rename, using the resolved path.
        await refreshDescriptorFromTapeAsync(drive, fileLogPath, cancellationToken);

        // The lock is taken again here because the tape calls above are awaited outside any lock.
        if (fileLoggingId != 0)
        {
            lock (_treeLock)
            {
                _fileSystemTree.TryDelete(task.Path, out _);
                _nodeToPath.TryRemove(fileLoggingId, out _);
            }
        }
        result.Success = true;
        // The result carries the resolved source path, not NewPath.
        result.Path = fileLogPath;
    }

    public static class TapeStates
    {
        public const string Online = "online";
        public const string Offline = "offline";
        public const string Draining = "draining";
        public const string ReadOnly = "read-only";
        public const string Unavailable = "unavailable";
    }

    private enum EBlockingOutcome
    {
        Completed = 0,
        Withdrawn = 1,
        StillRunning = 2,
    }

    /// <summary>
    /// The node is passed by ref, so changes land in the caller's copy.
    /// </summary>
    private delegate void NodeMutation(ref FileNode node);
}
