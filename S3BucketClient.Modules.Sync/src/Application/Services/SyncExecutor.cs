/*
 * Carries out a sync plan that has already been decided, against a local tree and a remote bucket,
 * and records each outcome as it goes. ExecuteAsync filters out skipped actions and applies the
 * plan's state changes. It then runs folder creations one at a time, transfers and conflicts in
 * parallel, file deletes in parallel, and folder deletes one at a time. RunAsync wraps every
 * action: it dispatches by kind and turns a failure into a warning or an error on the shared
 * result, so one action's failure does not stop the run. Each transfer re-stats both sides against
 * the planned entries and writes the sync state right after its own step. Remote folder creation
 * goes through a shared dictionary of lazy tasks, so concurrent transfers create each folder level
 * once.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Modules.Sync.Application.Abstractions;
using S3BucketClient.Modules.Sync.Application.DTO;
using S3BucketClient.Modules.Sync.Domain.Services;
using S3BucketClient.Modules.Sync.Domain.ValueObjects;
using S3BucketClient.Modules.Sync.Resources;

namespace S3BucketClient.Modules.Sync.Application.Services;

/// <summary>
/// Performs the actions of a plan. A fixed number of transfers run at a
/// time. Nothing here decides anything - it only does what the planner
/// already decided.
/// </summary>
/// <remarks>
/// Every transfer stats its destination first and skips the action when the
/// entry has changed since the plan was built. Downloads write a temporary
/// file and only then move the file to its place, so an interrupted transfer
/// never leaves a truncated file under a real name. The sync state, the
/// conflict list and <see cref="SyncProgress"/> are updated as the work goes,
/// never once at the end.
/// </remarks>
public sealed class SyncExecutor
{
    /// <summary>The size recorded for a file whose local content is no longer the known copy; the next scan treats its data as changed.</summary>
    public const long StaleLocalMarker = -1;

    private readonly SyncSession _session;
    private readonly SyncProgress _progress;
    /// <summary>
    /// One result object collects warnings, errors and counts for every action this instance runs,
    /// from both ExecuteAsync and ExecuteSingleAsync, and ExecuteAsync returns this same object.
    /// </summary>
    private readonly SyncExecutionResult _result = new();
    /// <summary>
    /// Maps a relative folder path, compared ordinally, to the task that creates it. GetOrAdd
    /// stores only one Lazy per key, and only a stored Lazy's Value is ever awaited, so racing
    /// callers share a single creation. A finished or faulted task stays cached for the life of
    /// this instance, so later callers for that folder get the same outcome.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<Task>> _remoteDirectories = new(StringComparer.Ordinal);

    public SyncExecutor(SyncSession session, SyncProgress progress)
    {
        _session = session;
        _progress = progress;
    }

    public async Task<SyncExecutionResult> ExecuteAsync(
        SyncPlan plan,
        IReadOnlySet<int>? skippedIds,
        CancellationToken cancellationToken)
    {
        // A null skip set keeps every action. Otherwise, for example, ids {3, 7} drop exactly
        // those two actions.
        var selected = plan.Actions.Where(action => skippedIds is null || !skippedIds.Contains(action.Id)).ToList();
        // The file count covers only file transfers. The byte total sums Size over every transfer
        // action, directories included.
        _progress.SetTotals(
            selected.Count(action => action.IsTransfer && !action.IsDirectory),
            selected.Where(action => action.IsTransfer).Sum(action => action.Size));

        // Plan-level state changes are written before any action runs, so they are in place even
        // when later actions fail.
        await ApplyStateChangesAsync(plan.StateChanges, cancellationToken);

        // Folders first, before any transfer.
        foreach (var action in selected.Where(action =>
            action.Kind is SyncActionKind.CreateLocalDirectory or SyncActionKind.CreateRemoteDirectory))
        {
            await RunAsync(action, cancellationToken);
        }

        // Keeps the job's setting within 1 to 16, so a configured 0 runs one action at a time and
        // 32 runs sixteen.
        var parallelism = Math.Clamp(_session.Job.Parallelism, 1, 16);
        // Both parallel passes share these options. Cancelling the token stops new actions from
        // starting and surfaces as OperationCanceledException.
        var options = new ParallelOptions { MaxDegreeOfParallelism = parallelism, CancellationToken = cancellationToken };

        // Transfers of both directions may overlap. Each one owns distinct
        // paths.
        await Parallel.ForEachAsync(
            selected.Where(action => action.Kind is SyncActionKind.Upload or SyncActionKind.Download or SyncActionKind.Conflict),
            options,
            async (action, token) => await RunAsync(action, token));

        // Files before the directories that held them.
        await Parallel.ForEachAsync(
            selected.Where(action => action.IsDelete && !action.IsDirectory),
            options,
            async (action, token) => await RunAsync(action, token));

        // Folder deletes run one at a time and only after every file delete has finished, so a
        // folder is tried once its files are gone.
        foreach (var action in selected.Where(action => action.IsDelete && action.IsDirectory))
        {
            await RunAsync(action, cancellationToken);
        }

        return _result;
    }

    /// <summary>Runs one action on its own and throws when it ends in an error.</summary>
    public async Task ExecuteSingleAsync(SyncAction action, CancellationToken cancellationToken)
    {
        // Any transfer counts as one file here, even a directory one.
        _progress.SetTotals(action.IsTransfer ? 1 : 0, action.Size);
        await RunAsync(action, cancellationToken);
        // Skips are recorded as warnings and do not throw; only an error does. Errors accumulate
        // on the shared result, so any earlier error on this instance would also trigger the
        // throw, and only the first message is carried.
        if (_result.Errors.Count > 0)
        {
            throw new SyncException(SyncFailure.Other, _result.Errors[0].Message, null);
        }
    }

    private async Task ApplyStateChangesAsync(IReadOnlyList<SyncStateChange> changes, CancellationToken cancellationToken)
    {
        var jobId = _session.Job.Id;
        var upserts = new List<SyncStateEntry>();
        var removals = new List<string>();
        // Forget changes become removals. Any other change is written only when both sides are
        // present, and a change missing either side is dropped.
        foreach (var change in changes)
        {
            if (change.Kind == StateChangeKind.Forget)
            {
                removals.Add(change.Path);
            }
            else if (change.Local is not null && change.Remote is not null)
            {
                upserts.Add(ToState(change.Path, change.Local, change.Remote));
            }
        }

        // Removals are written before upserts, so a path listed in both ends up stored.
        if (removals.Count > 0)
        {
            await _session.State.RemoveAsync(jobId, removals, cancellationToken);
        }

        if (upserts.Count > 0)
        {
            await _session.State.UpsertAsync(jobId, upserts, cancellationToken);
        }
    }

    /// <summary>
    /// Directory entries keep only the path and flag, with zero sizes and no token. File entries
    /// take size and ticks from the local side, and token and size from the remote side.
    /// </summary>
    private static SyncStateEntry ToState(string path, TreeEntry local, TreeEntry remote) =>
        local.IsDirectory
            ? new SyncStateEntry(path, true, 0, 0, null, 0)
            : new SyncStateEntry(path, false, local.Size, local.ModifiedTicks, remote.Token, remote.Size);

    private async Task RunAsync(SyncAction action, CancellationToken cancellationToken)
    {
        // Checked before the action starts, so once cancellation is requested no further action
        // begins.
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            _progress.SetCurrent(action.Path);
            await DispatchAsync(action, cancellationToken);
            // Only file transfers advance the file counter, which matches the count given to
            // SetTotals.
            if (action.IsTransfer && !action.IsDirectory)
            {
                _progress.FileDone();
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than recorded, so it ends the whole run instead of
            // becoming an error on one path.
            throw;
        }
        catch (SyncSkipException exception)
        {
            // A skip, such as an entry that changed since the plan was built, is a warning and
            // leaves no error.
            _result.Warning(action.Path, exception.Message);
        }
        catch (LocalFileLockedException)
        {
            _result.Warning(action.Path, Strings.FileLocked);
        }
        catch (UnauthorizedAccessException exception)
        {
            _result.Warning(action.Path, string.Format(Strings.AccessDeniedSkipped, exception.Message));
        }
        catch (Exception exception)
        {
            // Any other failure becomes an error, flagged as transient when IsTransient matches.
            _result.Error(action.Path, exception.Message, IsTransient(exception));
        }
    }

    /// <summary>
    /// Whether an exception means the server could not be reached - worth
    /// another attempt at the next scan. The S3 client wraps failures,
    /// including dropped connections, so the cause is inspected as well.
    /// </summary>
    public static bool IsTransient(Exception exception)
    {
        // Matches directly on I/O file system errors and on network, timeout and socket
        // exceptions.
        if (exception is FileSystemException { Error: FileSystemError.IoError } or HttpRequestException or TimeoutException or System.Net.Sockets.SocketException)
        {
            return true;
        }

        // Only one level of wrapping is inspected: a wrapper whose InnerException is a
        // SocketException counts, but a socket error nested two levels deep does not.
        var inner = exception.InnerException;
        return inner is System.Net.Sockets.SocketException or HttpRequestException;
    }

    private async Task DispatchAsync(SyncAction action, CancellationToken cancellationToken)
    {
        // A kind not listed here does nothing, and RunAsync still treats it as a success.
        switch (action.Kind)
        {
            case SyncActionKind.CreateLocalDirectory:
                await _session.Tree.CreateDirectoryAsync(action.Path, cancellationToken);
                // The folder's state is recorded only after creation succeeds. A failure before
                // this leaves no state entry.
                await UpsertDirectoryAsync(action.Path, cancellationToken);
                break;
            case SyncActionKind.CreateRemoteDirectory:
                await EnsureRemoteDirectoryAsync(action.Path, cancellationToken);
                await UpsertDirectoryAsync(action.Path, cancellationToken);
                break;
            case SyncActionKind.Upload:
                // The path is passed separately because KeepBothAsync uploads under a different
                // name.
                await UploadAsync(action, action.Path, cancellationToken);
                break;
            case SyncActionKind.Download:
                await DownloadAsync(action, cancellationToken);
                break;
            case SyncActionKind.DeleteLocal:
                await DeleteLocalAsync(action, cancellationToken);
                break;
            case SyncActionKind.DeleteRemote:
                await DeleteRemoteAsync(action, cancellationToken);
                break;
            case SyncActionKind.Conflict:
                await ResolveConflictAsync(action, cancellationToken);
                break;
        }
    }

    private Task UpsertDirectoryAsync(string path, CancellationToken cancellationToken) =>
        _session.State.UpsertAsync(_session.Job.Id, [new SyncStateEntry(path, true, 0, 0, null, 0)], cancellationToken);

    private async Task UploadAsync(SyncAction action, string path, CancellationToken cancellationToken)
    {
        var tree = _session.Tree;
        var fileSystem = _session.Remote.FileSystem;
        var absolute = _session.Remote.Absolute(path);
        var planned = action.Local!;
        var current = await tree.StatAsync(path, cancellationToken);
        // The local file must still exist with the planned size and modified ticks. Any difference
        // skips the upload.
        if (current is null || current.Size != planned.Size || current.ModifiedTicks != planned.ModifiedTicks)
        {
            throw new SyncSkipException(Strings.ChangedSincePlan);
        }

        var destination = await _session.Remote.StatAsync(path, cancellationToken);
        // When the plan saw no remote entry (Remote null), the destination must still be absent.
        // Otherwise its token must be unchanged.
        if (!SameRemote(action.Remote, destination))
        {
            throw new SyncSkipException(Strings.ChangedSincePlan);
        }

        await EnsureRemoteDirectoryAsync(Parent(path), cancellationToken);
        var progress = _progress.ForFile();
        // The remote entry returned by the upload supplies the token and size recorded below.
        var remote = await tree.WithReadableFileAsync(path, localPath => fileSystem.UploadFileAsync(localPath, absolute, progress, cancellationToken), cancellationToken);

        // When the file changed while it was sent, the uploaded copy is
        // recorded with a stale local size so the next scan sees the change.
        var local = await tree.StatAsync(path, cancellationToken);
        // Compares against the stat taken before sending. A different size or ticks means the file
        // was edited mid-upload.
        if (local is null || local.Size != current.Size || local.ModifiedTicks != current.ModifiedTicks)
        {
            // Records the new remote token with StaleLocalMarker as the local size, so the next
            // scan sees the local data as changed. The skip that follows turns this into a
            // warning.
            await _session.State.UpsertAsync(
                _session.Job.Id,
                [new SyncStateEntry(path, false, StaleLocalMarker, 0, RemoteSide.Token(remote), remote.Size)],
                cancellationToken);
            throw new SyncSkipException(Strings.ChangedDuringTransfer);
        }
        await _session.State.UpsertAsync(
            _session.Job.Id,
            [new SyncStateEntry(path, false, local.Size, local.ModifiedTicks, RemoteSide.Token(remote), remote.Size)],
            cancellationToken);
        // Counts the size the bucket reports for the uploaded object.
        _result.Uploaded(remote.Size);
    }

    private async Task DownloadAsync(SyncAction action, CancellationToken cancellationToken)
    {
        var path = action.Path;
        var tree = _session.Tree;
        var fileSystem = _session.Remote.FileSystem;
        var absolute = _session.Remote.Absolute(path);
        var planned = action.Remote!;
        var current = await _session.Remote.StatAsync(path, cancellationToken);
        // A download proceeds only while the remote token matches the planned one.
        if (current is null || current.Token != planned.Token)
        {
            throw new SyncSkipException(Strings.ChangedSincePlan);
        }

        var localBefore = action.Local;
        var stat = await tree.StatAsync(path, cancellationToken);
        // SameLocal with no planned local entry requires that no local file exists now, so a
        // download never overwrites a file the plan did not see.
        if (!SameLocal(localBefore, stat))
        {
            throw new SyncSkipException(Strings.ChangedSincePlan);
        }

        // Creates the parent folder before the file is written into it.
        await tree.CreateDirectoryAsync(Parent(path), cancellationToken);
        var progress = _progress.ForFile();
        // The file is written to a temporary path supplied by the tree, then moved into place. The
        // planned modified time is passed along with it.
        await tree.ReplaceFromTemporaryAsync(path, temporaryPath => fileSystem.DownloadFileAsync(absolute, temporaryPath, progress, cancellationToken), planned.Modified, cancellationToken);

        // The file is re-statted after the move, so the state records the size and ticks actually
        // on disk, not the planned ones.
        var local = await tree.StatAsync(path, cancellationToken)
            ?? throw new IOException(string.Format(Strings.DownloadedFileMissing, path));
        await _session.State.UpsertAsync(
            _session.Job.Id,
            [new SyncStateEntry(path, false, local.Size, local.ModifiedTicks, planned.Token, planned.Size)],
            cancellationToken);
        // Counts the planned remote size, not the local size.
        _result.Downloaded(planned.Size);
    }

    private async Task DeleteLocalAsync(SyncAction action, CancellationToken cancellationToken)
    {
        var tree = _session.Tree;
        if (action.IsDirectory)
        {
            try
            {
                // A folder that is no longer empty is left alone, with no state change and no
                // delete counted.
                await tree.DeleteEmptyDirectoryAsync(action.Path, true, cancellationToken);
            }
            catch (LocalDirectoryNotEmptyException)
            {
                // Something new was saved into it; the folder stays.
                return;
            }
            await _session.State.RemoveAsync(_session.Job.Id, [action.Path], cancellationToken);
            return;
        }

        var localBefore = action.Local;
        var stat = await tree.StatAsync(action.Path, cancellationToken);
        // The file must match the planned size and ticks before it is deleted.
        if (!SameLocal(localBefore, stat))
        {
            throw new SyncSkipException(Strings.ChangedSincePlan);
        }

        await tree.DeleteFileAsync(action.Path, true, cancellationToken);
        await _session.State.RemoveAsync(_session.Job.Id, [action.Path], cancellationToken);
        _result.Deleted(local: true);
    }

    /// <summary>
    /// Folder deletes neither re-stat the folder nor count toward the delete total.
    /// </summary>
    private async Task DeleteRemoteAsync(SyncAction action, CancellationToken cancellationToken)
    {
        var fileSystem = _session.Remote.FileSystem;
        var path = action.Path;
        var absolute = _session.Remote.Absolute(path);
        if (action.IsDirectory)
        {
            try
            {
                await fileSystem.DeleteDirectoryAsync(absolute, cancellationToken);
            }
            catch (FileSystemException exception) when (exception.Error == FileSystemError.DirectoryNotEmpty)
            {
                // Something new was saved into it; the folder stays.
                return;
            }
            catch (FileSystemException exception) when (exception.Error == FileSystemError.NotFound)
            {
                // Already gone.
            }

            await _session.State.RemoveAsync(_session.Job.Id, [path], cancellationToken);
            return;
        }

        var current = await _session.Remote.StatAsync(path, cancellationToken);
        // A remote file that has already vanished is accepted. A file whose token differs from the
        // planned one is skipped. When the plan had no remote entry, no token check is made.
        if (current is not null && action.Remote is not null && current.Token != action.Remote.Token)
        {
            throw new SyncSkipException(Strings.ChangedSincePlan);
        }

        // The state entry is removed even when the file was already gone.
        if (current is not null)
        {
            if (_session.Job.MoveRemoteDeletesToTrash)
            {
                // A dated folder under the bucket's trash folder.
                var batch = _session.Time.GetLocalNow().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                // The file keeps its full relative path under the dated trash folder, so files
                // with the same name in different folders do not collide.
                var trashed = $".s3bc-trash/{batch}/{path}";
                // Creates the trash folder chain, parents first, before the move.
                await EnsureRemoteDirectoryAsync(Parent(trashed), cancellationToken);
                await fileSystem.MoveAsync(absolute, _session.Remote.Absolute(trashed), true, cancellationToken);
            }
            else
            {
                await fileSystem.DeleteFileAsync(absolute, cancellationToken);
            }
        }

        await _session.State.RemoveAsync(_session.Job.Id, [path], cancellationToken);
        _result.Deleted(local: false);
    }

    private async Task ResolveConflictAsync(SyncAction action, CancellationToken cancellationToken)
    {
        // LocalWins, RemoteWins and KeepBoth each clear the stored conflict record only after
        // their transfer succeeds. If the transfer throws, the record stays. Any other resolution
        // stores the conflict for later.
        switch (action.Resolution)
        {
            case ConflictResolution.LocalWins:
                _result.ConflictSeen(queued: false);
                await UploadAsync(action, action.Path, cancellationToken);
                await _session.Conflicts.RemoveAsync(_session.Job.Id, action.Path, cancellationToken);
                break;
            case ConflictResolution.RemoteWins:
                _result.ConflictSeen(queued: false);
                await DownloadAsync(action, cancellationToken);
                await _session.Conflicts.RemoveAsync(_session.Job.Id, action.Path, cancellationToken);
                break;
            case ConflictResolution.KeepBoth:
                _result.ConflictSeen(queued: false);
                await KeepBothAsync(action, cancellationToken);
                await _session.Conflicts.RemoveAsync(_session.Job.Id, action.Path, cancellationToken);
                break;
            default:
                var isNew = await _session.Conflicts.AddAsync(
                    _session.Job.Id,
                    new ConflictRecord
                    {
                        Path = action.Path,
                        LocalSize = action.Local?.Size ?? 0,
                        LocalModified = action.Local?.Modified ?? default,
                        RemoteSize = action.Remote?.Size ?? 0,
                        RemoteModified = action.Remote?.Modified ?? default,
                        DetectedUtc = _session.Time.GetUtcNow()
                    },
                    cancellationToken);
                // The value returned by AddAsync is passed on as the queued flag.
                _result.ConflictSeen(isNew);
                break;
        }
    }

    private async Task KeepBothAsync(SyncAction action, CancellationToken cancellationToken)
    {
        var path = action.Path;
        var tree = _session.Tree;
        var current = await _session.Remote.StatAsync(path, cancellationToken);
        // KeepBoth goes ahead only while both sides still match the plan: the remote token, and
        // the local size and ticks.
        if (current is null || current.Token != action.Remote!.Token)
        {
            throw new SyncSkipException(Strings.ChangedSincePlan);
        }

        var local = await tree.StatAsync(path, cancellationToken);
        if (local is null || local.Size != action.Local!.Size || local.ModifiedTicks != action.Local.ModifiedTicks)
        {
            throw new SyncSkipException(Strings.ChangedSincePlan);
        }

        // The new name must be free both locally and in the bucket.
        var conflictPath = await FindConflictNameAsync(path, cancellationToken);

        // The sync state of the original path is removed before the file is
        // renamed, so none of this looks like deletions and renames.
        await _session.State.RemoveAsync(_session.Job.Id, [path], cancellationToken);
        // The local file moves to the conflict name. If the upload below fails, it stays under
        // that name and the download does not run.
        await tree.MoveAsync(path, conflictPath, cancellationToken);
        var renamed = await tree.StatAsync(conflictPath, cancellationToken)
            ?? throw new IOException(string.Format(Strings.DownloadedFileMissing, conflictPath));
        // Remote is null, so UploadAsync requires that nothing exists at the conflict name in the
        // bucket.
        await UploadAsync(action with { Path = conflictPath, Local = renamed, Remote = null }, conflictPath, cancellationToken);

        // Local is null because the original local path is now empty, so the download checks that
        // it stays empty before writing.
        await DownloadAsync(action with { Local = null }, cancellationToken);
    }

    /// <summary>
    /// The next copy of the name that is free both locally and in the bucket.
    /// </summary>
    private async Task<string> FindConflictNameAsync(string path, CancellationToken cancellationToken)
    {
        // The time is read once, so every candidate uses the same timestamp and differs only in
        // the attempt number, which starts at 1.
        var localNow = _session.Time.GetLocalNow();
        var attempt = 1;
        // There is no upper limit on attempts: the loop runs until a candidate is free on both
        // sides.
        while (true)
        {
            var candidate = ConflictNames.Candidate(path, _session.Options.MachineName, localNow, attempt);
            if (await _session.Tree.StatAsync(candidate, cancellationToken) is null
                && await _session.Remote.StatAsync(candidate, cancellationToken) is null)
            {
                return candidate;
            }

            attempt++;
        }
    }

    /// <summary>Makes sure a folder exists before entries are written into it, coalescing concurrent callers for the same folder.</summary>
    private async Task EnsureRemoteDirectoryAsync(string relativeDirectory, CancellationToken cancellationToken)
    {
        // An empty path is the bucket root, which needs no creation.
        if (relativeDirectory.Length == 0)
        {
            return;
        }

        // Parents first, and each level is created once even when several
        // transfers need it at the same time.
        var current = "";
        // For example, "a/b/c" awaits "a", then "a/b", then "a/b/c" in that order.
        foreach (var segment in relativeDirectory.Split('/'))
        {
            current = current.Length == 0 ? segment : current + "/" + segment;
            // The token captured here belongs to whichever caller first added the folder, and
            // later callers share that task.
            var task = _remoteDirectories.GetOrAdd(current, key => new Lazy<Task>(() => CreateRemoteDirectoryAsync(key, cancellationToken)));
            await task.Value;
        }
    }

    private async Task CreateRemoteDirectoryAsync(string relativeDirectory, CancellationToken cancellationToken)
    {
        var fileSystem = _session.Remote.FileSystem;
        var absolute = _session.Remote.Absolute(relativeDirectory);
        var existing = await fileSystem.GetEntryAsync(absolute, cancellationToken);
        // An existing directory needs nothing. An existing entry that is not a directory falls
        // through to the create call.
        if (existing is not null && existing.IsDirectory)
        {
            return;
        }

        try
        {
            await fileSystem.CreateDirectoryAsync(absolute, cancellationToken);
        }
        catch (FileSystemException exception) when (exception.Error == FileSystemError.AlreadyExists)
        {
            // Someone else created it between the stat and this call.
        }
    }

    /// <summary>
    /// Two missing entries count as the same. Otherwise both must exist and have equal tokens.
    /// </summary>
    private static bool SameRemote(TreeEntry? planned, TreeEntry? current) =>
        planned is null ? current is null : current is not null && planned.Token == current.Token;

    /// <summary>
    /// Local identity is size plus modified ticks. Content is not compared.
    /// </summary>
    private static bool SameLocal(TreeEntry? planned, TreeEntry? current) =>
        planned is null ? current is null : current is not null && planned.Size == current.Size && planned.ModifiedTicks == current.ModifiedTicks;

    /// <summary>
    /// For example, "a/b/c.txt" gives "a/b", and "c.txt" gives "", the root.
    /// </summary>
    private static string Parent(string path)
    {
        var slash = path.LastIndexOf('/');
        return slash < 0 ? "" : path[..slash];
    }
}
