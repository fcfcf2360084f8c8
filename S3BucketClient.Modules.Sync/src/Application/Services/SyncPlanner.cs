/*
 * Turns three path-keyed snapshots (local tree, remote tree and the state remembered from earlier
 * cycles) into one list of actions plus a list of state changes. PlanAsync walks every path once
 * and catches file-versus-folder clashes itself. It then hands each remaining path to the one-way
 * or the two-way planner, and both append to the same two lists. IdenticalAsync settles "same
 * content?" in a fixed order: size first, then the optional exact comparer, then the date
 * tolerance. Afterwards the actions are sorted into perform order and numbered by their final
 * position.
 */
using S3BucketClient.Modules.Sync.Domain.Planning;
using S3BucketClient.Modules.Sync.Domain.Entities;
using S3BucketClient.Modules.Sync.Domain.ValueObjects;

namespace S3BucketClient.Modules.Sync.Application.Services;

/// <summary>Pure comparison: builds the ordered action list for one job cycle. No I/O or mutation,
/// except exact comparison which the engine enables only once its data is complete.</summary>
public sealed class SyncPlanner
{
    /// <summary>Dates within this window count as unchanged, because FTP and S3 store dates with
    /// different precision.</summary>
    public static readonly TimeSpan DateTolerance = TimeSpan.FromSeconds(2);

    /// <summary>Computes the plan. cancellationToken is checked between entries.</summary>
    // Async so exact comparison may open a file.
    public async Task<SyncPlan> PlanAsync(PlanInput input, CancellationToken cancellationToken)
    {
        List<SyncAction> actions = [];
        List<SyncStateChange> changes = [];
        // Ordinal comparison keeps paths that differ only in letter case apart. The unions mean a
        // path found on several sides is still planned only once, and a path known only from state
        // is planned too, so it can be forgotten.
        HashSet<string> paths = new(input.Local.Keys, StringComparer.Ordinal);
        paths.UnionWith(input.Remote.Keys);
        paths.UnionWith(input.State.Keys);

        foreach (string path in paths)
        {
            // The check runs once per path, so cancelling throws at the next path and returns no
            // partial plan.
            cancellationToken.ThrowIfCancellationRequested();
            input.Local.TryGetValue(path, out TreeEntry? local);
            input.Remote.TryGetValue(path, out TreeEntry? remote);
            input.State.TryGetValue(path, out SyncStateEntry? state);

            // This test applies only when both sides exist. No state change is recorded for a
            // clash, so any remembered entry stays as it was.
            if (local is not null && remote is not null && local.IsDirectory != remote.IsDirectory)
            {
                // A file on one side, a folder on the other: always a conflict.
                actions.Add(Conflict(path, local, remote, SyncReason.TypeMismatch, ConflictResolution.Ask));
                continue;
            }

            // Every mode other than TwoWay goes to the one-way planner, which works out direction
            // and mirroring from the mode itself.
            if (input.Mode == SyncMode.TwoWay)
            {
                await PlanTwoWayAsync(input, path, local, remote, state, actions, changes, cancellationToken);
            }
            else
            {
                await PlanOneWayAsync(input, path, local, remote, state, actions, changes, cancellationToken);
            }
        }

        // Perform order: folder creations root-first, then transfers, deletions, empty-folder
        // removal deepest-first. Directory delete actions are the empty ones.
        List<SyncAction> ordered = [.. actions
            .OrderBy(Phase)
            .ThenBy(action => Phase(action) == 0 ? Depth(action.Path) : 0)
            .ThenBy(action => Phase(action) == 3 ? -Depth(action.Path) : 0)
            .ThenBy(action => action.Path, StringComparer.Ordinal)
            .Select((action, index) => action with { Id = index })];

        // These counts cover the whole input, not just paths that produced an action, and they
        // leave folders out.
        int localFiles = input.Local.Values.Count(entry => !entry.IsDirectory);
        int remoteFiles = input.Remote.Values.Count(entry => !entry.IsDirectory);
        int stateFiles = input.State.Values.Count(entry => !entry.IsDirectory);
        return new SyncPlan(ordered, changes, localFiles, remoteFiles, stateFiles, input.ExcludedEntries);
    }

    // One-way: the source wins by construction, no remembered state is needed to decide.
    private async Task PlanOneWayAsync(
        PlanInput input,
        string path,
        TreeEntry? local,
        TreeEntry? remote,
        SyncStateEntry? state,
        List<SyncAction> actions,
        List<SyncStateChange> changes,
        CancellationToken cancellationToken)
    {
        // MirrorLocalToRemote sets both flags and CopyLocalToRemote sets only toRemote.
        // MirrorRemoteToLocal sets only mirror, and any other one-way mode sets neither, so it
        // copies toward local.
        bool toRemote = input.Mode is SyncMode.MirrorLocalToRemote or SyncMode.CopyLocalToRemote;
        bool mirror = input.Mode is SyncMode.MirrorLocalToRemote or SyncMode.MirrorRemoteToLocal;
        TreeEntry? source = toRemote ? local : remote;
        TreeEntry? destination = toRemote ? remote : local;

        // The source no longer has the path. A mirror removes it from the destination, while a
        // copy keeps the destination's extra entry.
        if (source is null)
        {
            if (destination is not null)
            {
                if (mirror)
                {
                    actions.Add(Make(
                        toRemote ? SyncActionKind.DeleteRemote : SyncActionKind.DeleteLocal,
                        path, destination.IsDirectory, destination.IsDirectory ? 0 : destination.Size,
                        SyncReason.NotOnSource, local, remote));
                }
            }
            else if (state is not null)
            {
                // The path is gone from both sides, so its remembered entry is dropped.
                changes.Add(new SyncStateChange(StateChangeKind.Forget, path, null, null));
            }

            return;
        }

        // The source has the path and the destination lacks it, so it is always sent across,
        // whatever the mode.
        if (destination is null)
        {
            if (source.IsDirectory)
            {
                actions.Add(Make(toRemote ? SyncActionKind.CreateRemoteDirectory : SyncActionKind.CreateLocalDirectory,
                    path, true, 0, toRemote ? SyncReason.NewLocal : SyncReason.NewRemote, local, remote));
            }
            else
            {
                // A remembered file missing from the destination is re-sent with reason MissingOnDestination,
                // since it is not new.
                SyncReason reason = state is not null ? SyncReason.MissingOnDestination : toRemote ? SyncReason.NewLocal : SyncReason.NewRemote;
                // For example, a file deleted remotely after an earlier upload still has state, so
                // an upload is planned with reason MissingOnDestination.
                actions.Add(Make(toRemote ? SyncActionKind.Upload : SyncActionKind.Download,
                    path, false, source.Size, reason, local, remote));
            }

            return;
        }

        // Both sides exist here and PlanAsync has already filtered out clashes, so a source folder
        // means both are folders.
        if (source.IsDirectory)
        {
            // A folder on both sides needs no transfer; settle it into the remembered state once.
            if (state is null)
            {
                changes.Add(new SyncStateChange(StateChangeKind.Adopt, path, local, remote));
            }

            return;
        }

        // With no remembered state there is no baseline. Matching content is simply adopted;
        // otherwise the source overwrites the destination, since one-way never raises a conflict.
        if (state is null)
        {
            // The null-forgiving operators hold because source and destination are both non-null
            // at this point, and they are local and remote in some order.
            if (await IdenticalAsync(input, path, local!, remote!, cancellationToken))
            {
                changes.Add(new SyncStateChange(StateChangeKind.Adopt, path, local, remote));
            }
            else
            {
                actions.Add(Make(toRemote ? SyncActionKind.Upload : SyncActionKind.Download,
                    path, false, source.Size, SyncReason.DifferentOnDestination, local, remote));
            }

            return;
        }

        // The local side counts as changed when its size or modification ticks differ from state;
        // the remote side when its token differs. If neither changed, no action is planned.
        bool sourceChanged = toRemote ? !SameLocal(local!, state) : !SameRemote(remote!, state);
        bool destinationChanged = toRemote ? !SameRemote(remote!, state) : !SameLocal(local!, state);
        // A changed source is transferred even when the destination changed as well.
        if (sourceChanged)
        {
            actions.Add(Make(toRemote ? SyncActionKind.Upload : SyncActionKind.Download, path, false, source.Size,
                toRemote ? SyncReason.ChangedLocal : SyncReason.ChangedRemote, local, remote));
        }
        else if (mirror && destinationChanged)
        {
            // Only a mirror restores a tampered destination; a copy leaves it alone.
            actions.Add(Make(toRemote ? SyncActionKind.Upload : SyncActionKind.Download,
                path, false, source.Size, SyncReason.DifferentOnDestination, local, remote));
        }
    }

    // Two-way: compares both sides against the remembered state after the last completed plan.
    private async Task PlanTwoWayAsync(
        PlanInput input,
        string path,
        TreeEntry? local,
        TreeEntry? remote,
        SyncStateEntry? state,
        List<SyncAction> actions,
        List<SyncStateChange> changes,
        CancellationToken cancellationToken)
    {
        // Neither side has the path, so only stale state needs removing.
        if (local is null && remote is null)
        {
            if (state is not null)
            {
                changes.Add(new SyncStateChange(StateChangeKind.Forget, path, null, null));
            }

            return;
        }

        // Both entries share a type after the check in PlanAsync, so either one tells whether this
        // is a folder.
        TreeEntry any = local ?? remote!;
        if (any.IsDirectory)
        {
            // A folder on both sides needs no action; it is adopted into state only the first time
            // it is seen.
            if (local is not null && remote is not null)
            {
                if (state is null)
                {
                    changes.Add(new SyncStateChange(StateChangeKind.Adopt, path, local, remote));
                }
            }
            else if (local is not null)
            {
                // Without remembered state a one-sided folder is new, never "deleted remotely".
                actions.Add(state is not null
                    ? Make(SyncActionKind.DeleteLocal, path, true, 0, SyncReason.DeletedRemotely, local, remote)
                    : Make(SyncActionKind.CreateRemoteDirectory, path, true, 0, SyncReason.NewLocal, local, remote));
            }
            else
            {
                // For example, if folder "docs" is in state and now exists only remotely, it was
                // deleted locally, so the remote copy is deleted.
                actions.Add(state is not null
                    ? Make(SyncActionKind.DeleteRemote, path, true, 0, SyncReason.DeletedLocally, local, remote)
                    : Make(SyncActionKind.CreateLocalDirectory, path, true, 0, SyncReason.NewRemote, local, remote));
            }

            return;
        }

        // The file has no remembered state, so nothing can be read as a deletion. A file on one
        // side only is new and is copied over.
        if (state is null)
        {
            if (local is not null && remote is not null)
            {
                if (await IdenticalAsync(input, path, local, remote, cancellationToken))
                {
                    // Two strangers that already carry the same data is not a conflict.
                    changes.Add(new SyncStateChange(StateChangeKind.Adopt, path, local, remote));
                }
                else
                {
                    // The two files differ and there is no history to say which side is newer in
                    // sync terms, so the conflict policy decides.
                    actions.Add(ResolveConflict(input, path, local, remote, SyncReason.DifferentOnFirstRun));
                }
            }
            else if (local is not null)
            {
                actions.Add(Make(SyncActionKind.Upload, path, false, local.Size, SyncReason.NewLocal, local, remote));
            }
            else
            {
                actions.Add(Make(SyncActionKind.Download, path, false, remote!.Size, SyncReason.NewRemote, local, remote));
            }

            return;
        }

        // There are four outcomes: only local changed means upload, only remote changed means
        // download, both changed goes to the content check, and neither changed adds nothing.
        if (local is not null && remote is not null)
        {
            bool localChanged = !SameLocal(local, state);
            bool remoteChanged = !SameRemote(remote, state);
            if (localChanged && !remoteChanged)
            {
                actions.Add(Make(SyncActionKind.Upload, path, false, local.Size, SyncReason.ChangedLocal, local, remote));
            }
            else if (!localChanged && remoteChanged)
            {
                actions.Add(Make(SyncActionKind.Download, path, false, remote.Size, SyncReason.ChangedRemote, local, remote));
            }
            else if (localChanged)
            {
                // Both sides changed: compare the content before declaring a conflict.
                if (await IdenticalAsync(input, path, local, remote, cancellationToken))
                {
                    changes.Add(new SyncStateChange(StateChangeKind.Adopt, path, local, remote));
                }
                else
                {
                    actions.Add(ResolveConflict(input, path, local, remote, SyncReason.BothChanged));
                }
            }

            return;
        }

        // The file survives on one side only. If it is unchanged since state, the other side's
        // deletion is carried over. If it was edited, the edit wins and the file is sent back.
        if (local is not null)
        {
            actions.Add(SameLocal(local, state)
                ? Make(SyncActionKind.DeleteLocal, path, false, local.Size, SyncReason.DeletedRemotely, local, remote)
                : Make(SyncActionKind.Upload, path, false, local.Size, SyncReason.RestoredAfterDeletion, local, remote));
        }
        else
        {
            actions.Add(SameRemote(remote!, state)
                ? Make(SyncActionKind.DeleteRemote, path, false, remote!.Size, SyncReason.DeletedLocally, local, remote)
                : Make(SyncActionKind.Download, path, false, remote!.Size, SyncReason.RestoredAfterDeletion, local, remote));
        }
    }

    // Picks the resolution the job's conflict policy gives and wraps it in a conflict action.
    private static SyncAction ResolveConflict(PlanInput input, string path, TreeEntry local, TreeEntry remote, SyncReason reason)
    {
        // Under NewerWins, equal modification times give KeepBoth. Any policy value not listed
        // also falls back to KeepBoth.
        ConflictResolution resolution = input.ConflictPolicy switch
        {
            ConflictPolicy.LocalWins => ConflictResolution.LocalWins,
            ConflictPolicy.RemoteWins => ConflictResolution.RemoteWins,
            ConflictPolicy.Ask => ConflictResolution.Ask,
            ConflictPolicy.NewerWins => local.Modified > remote.Modified
                ? ConflictResolution.LocalWins
                : remote.Modified > local.Modified ? ConflictResolution.RemoteWins : ConflictResolution.KeepBoth,
            _ => ConflictResolution.KeepBoth
        };

        return Conflict(path, local, remote, reason, resolution);
    }

    /// <summary>
    /// The size is the number of bytes the resolution will move: one side for a winner, both for
    /// KeepBoth, and 0 for Ask. Type clashes from PlanAsync use Ask, so they report 0.
    /// </summary>
    private static SyncAction Conflict(string path, TreeEntry local, TreeEntry remote, SyncReason reason, ConflictResolution resolution)
        => Make(SyncActionKind.Conflict, path, false, resolution switch
        {
            ConflictResolution.LocalWins => local.Size,
            ConflictResolution.RemoteWins => remote.Size,
            ConflictResolution.KeepBoth => local.Size + remote.Size,
            _ => 0
        }, reason, local, remote, resolution);

    /// <summary>
    /// Every action starts with Id 0; PlanAsync replaces it with the action's position after
    /// sorting.
    /// </summary>
    private static SyncAction Make(SyncActionKind kind, string path, bool isDirectory, long size, SyncReason reason,
        TreeEntry? local, TreeEntry? remote, ConflictResolution? resolution = null)
        => new(0, kind, path, isDirectory, size, reason, local, remote, resolution);

    /// <summary>Whether the side still matches what was remembered after the last plan.</summary>
    public static bool SameLocal(TreeEntry local, SyncStateEntry state)
        => local.Size == state.LocalSize && local.ModifiedTicks == state.LocalModifiedTicks;

    /// <summary>
    /// Only the stored token is compared, with ordinal comparison, so a token that is null both now
    /// and in state counts as unchanged.
    /// </summary>
    public static bool SameRemote(TreeEntry remote, SyncStateEntry state)
        => string.Equals(remote.Token, state.RemoteToken, StringComparison.Ordinal);

    /// <summary>
    /// The duration is absolute, so order does not matter: 1.5 s apart is close, exactly 2 s is
    /// close, and 2.5 s is not.
    /// </summary>
    public static bool CloseDates(DateTimeOffset first, DateTimeOffset second)
        => (first - second).Duration() <= DateTolerance;

    /// <summary>
    /// Different sizes never count as identical. If the comparer is disabled, missing or returns
    /// null (undecided), closeness of modification dates decides.
    /// </summary>
    private static async Task<bool> IdenticalAsync(PlanInput input, string path, TreeEntry local, TreeEntry remote, CancellationToken cancellationToken)
    {
        if (local.Size != remote.Size)
        {
            return false;
        }

        if (input.ExactCompare && input.Comparer is not null)
        {
            bool? exact = await input.Comparer.AreIdenticalAsync(path, local, remote, cancellationToken);
            if (exact is not null)
            {
                return exact.Value;
            }
        }

        return CloseDates(local.Modified, remote.Modified);
    }

    // Folder creations first, then transfers and conflicts, file deletions, folder deletions;
    // anything else goes last.
    private static int Phase(SyncAction action) => action.Kind switch
    {
        SyncActionKind.CreateLocalDirectory or SyncActionKind.CreateRemoteDirectory => 0,
        SyncActionKind.Upload or SyncActionKind.Download => 1,
        SyncActionKind.Conflict => 1,
        SyncActionKind.DeleteLocal or SyncActionKind.DeleteRemote => action.IsDirectory ? 3 : 2,
        _ => 4
    };
    /// <summary>
    /// Depth is the number of '/' characters, so "a/b/c" has depth 2. Creations sort shallow first
    /// ("a" before "a/b"), and folder deletions sort deep first ("a/b" before "a").
    /// </summary>
    private static int Depth(string path) => path.Count(c => c == '/');
}
