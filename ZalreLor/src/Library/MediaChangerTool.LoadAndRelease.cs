/*
 * Handles the ltfs side of moving tapes: loading and remounting a drive's volume, and releasing it
 * before the robot may move the cartridge. releaseLtfsAsync does the main work. It repeats umount
 * until it succeeds, the volume disappears or the timeout runs out. It then waits, in slices no
 * longer than ReleaseHeartbeat, for every ltfs process found for the device before or after the
 * umount, and reports which are still alive. UnloadDriveAsync refuses to move a cartridge while
 * any remain, and ReleaseMountsAsync runs the release for all mapped drives at once.
 * allowMediumRemovalAsync and ejectInDriveAsync are best-effort mt-st steps whose failures are
 * only logged.
 */
using System.Diagnostics;

namespace ZalreLor.Library;

public partial class MediaChangerTool
{
    #region Tape Loading Logic

    /// <summary>
    /// Alive holds the pids still running at the deadline. DaemonExited is true only when at least
    /// one ltfs process was found and all of them exited.
    /// </summary>
    private readonly record struct LtfsRelease(IReadOnlyList<int> Alive, bool DaemonExited);

    /// <summary>
    /// Loads the tape from <paramref name="slot"/> into <paramref name="drive"/> and returns its LTFS mount path.
    /// </summary>
    public async Task<string> LoadDriveAsync(DriveSlot drive, LibrarySlot slot, CancellationToken cancellationToken = default)
    {
        // Passes readOnly false and drops the read-only flag and the pre-mount drive status that
        // loadDriveCoreAsync also returns.
        var (mountPath, _, _) = await loadDriveCoreAsync(drive, slot, false, cancellationToken);
        return mountPath;
    }

    /// <summary>
    /// Remounts an already-loaded tape read-write after a read-only scan mount. The previous ltfs
    /// must exit first; the remount is then retried a few times.
    /// </summary>
    private async Task<string> remountReadWriteAsync(DriveSlot drive, LibrarySlot slot, CancellationToken cancellationToken)
    {
        if (!_changerMapping.TryGetValue(drive.Id, out var changerPath) || string.IsNullOrEmpty(changerPath))
            throw new InvalidOperationException("Changer path not found");

        // Waiting only until the mount point is gone is not enough; the ltfs process must exit too.
        var ltfsPids = LtfsProcesses.Find(changerPath!);
        if (await isMountedAsync(changerPath!, cancellationToken))
        {
            await executeCommand("umount", $"ltfs:{changerPath}", cancellationToken);
        }
        // Waits at most LtfsExitTimeout. Unlike releaseLtfsAsync, the remount goes ahead even if
        // ltfs is still alive.
        await waitForLtfsExitAsync(changerPath!, ltfsPids, slot.Label, cancellationToken);

        for (var attempt = 1; ; attempt++)
        {
            try
            {
                var label = await mountAsync(drive, slot, cancellationToken);
                // A serial mismatch throws DriveMappingException, which the filter below excludes
                // from retry. The last attempt's error also escapes, because the filter then no
                // longer matches.
                verifyMountedVolume(drive, slot, changerPath!, label);
                Log.Info("LoadDriveForScanAsync: tape {Label} remounted read-write at {MountPath}", slot.Label, label);
                return label;
            }
            // The previous read-only mount can still be releasing the drive — briefly retry the remount.
            catch (Exception ex) when (attempt < RemountAttempts
                && ex is not OperationCanceledException && ex is not DriveMappingException)
            {
                Log.Warn(ex, "LoadDriveForScanAsync: read-write remount of {Label} attempt {Attempt}/{Max} failed; retrying in {Delay} s",
                    slot.Label, attempt, RemountAttempts, RemountRetryDelay.TotalSeconds);
                await Task.Delay(RemountRetryDelay, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Waits until the given ltfs process ids for a changer device exit after its FUSE mount has been
    /// torn down. Logs the outcome; processes still running after the timeout are only reported.
    /// </summary>
    private static async Task waitForLtfsExitAsync(string changerPath, IReadOnlyCollection<int> pids, string label, CancellationToken cancellationToken)
    {
        // Nothing to wait for when no ltfs process was found for the device.
        if (pids.Count == 0) return;

        var elapsed = Stopwatch.StartNew();
        var alive = await LtfsProcesses.WaitForExitAsync(pids, LtfsExitTimeout, cancellationToken);
        if (alive.Count == 0)
        {
            Log.Info("LoadDriveForScanAsync: tape {Label} — ltfs process {Pids} for {Path} exited {Elapsed:F1} s after umount",
                label, string.Join(",", pids), changerPath, elapsed.Elapsed.TotalSeconds);
        }
        else
        {
            Log.Warn("LoadDriveForScanAsync: tape {Label} — ltfs process {Pids} for {Path} still running {Timeout:F0} s after umount; mounting anyway",
                label, string.Join(",", alive), changerPath, LtfsExitTimeout.TotalSeconds);
        }
    }

    /// <summary>
    /// Unmounts the LTFS volume of a changer device and waits for its ltfs processes to exit.
    /// </summary>
    /// <returns>
    /// The ltfs process ids still alive when <paramref name="timeout"/> ran out (empty when all exited),
    /// and whether an ltfs process had to be waited for and exited.
    /// </returns>
    private async Task<LtfsRelease> releaseLtfsAsync(int driveId, string changerPath, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var elapsed = Stopwatch.StartNew();
        // A set, so processes found both before and after the umount are waited for only once.
        var pids = new HashSet<int>(LtfsProcesses.Find(changerPath));

        // Keep umounting until the deadline: a plain umount is refused while files are still open.
        var umountAttempts = 0;
        // The loop also ends as soon as /proc/mounts no longer lists the volume, without another
        // umount.
        while (await isMountedAsync(changerPath, cancellationToken))
        {
            umountAttempts++;
            var umount = await executeCommand("umount", $"ltfs:{changerPath}",
                cancellationToken, timeout: TimeSpan.FromMinutes(2), ignoreExitCode: true);
            if (umount.ExitCode == 0)
                break;

            if (elapsed.Elapsed >= timeout)
            {
                Log.Error("Release: LTFS volume on {Path} (drive {DriveId}) still mounted after {Elapsed:F0}s of umount attempts: {Error}",
                    changerPath, driveId, elapsed.Elapsed.TotalSeconds, umount.Error.Trim());
                break;
            }

            // Logs the first refusal and then every 12th. With the 5 s delay that is about once a
            // minute, plus the time umount itself takes.
            if (umountAttempts == 1 || umountAttempts % 12 == 0)
            {
                Log.Warn("Release: umount of the LTFS volume on {Path} (drive {DriveId}) refused ({Error}) — files still open? retrying",
                    changerPath, driveId, umount.Error.Trim());
            }
            await Task.Delay(UmountBusyRetryDelay, cancellationToken);
        }

        // Also wait for ltfs processes for this device found after the umount.
        foreach (var pid in LtfsProcesses.Find(changerPath))
            pids.Add(pid);
        if (pids.Count == 0)
            return new LtfsRelease([], DaemonExited: false);

        Log.Info("Release: waiting for ltfs {Pids} on {Path} (drive {DriveId}) to write its index and exit",
            string.Join(",", pids), changerPath, driveId);

        IReadOnlyList<int> alive = pids.ToList();
        while (alive.Count > 0)
        {
            // remaining is counted from the start of the umount loop, so time spent unmounting
            // shortens the wait for exit.
            var remaining = timeout - elapsed.Elapsed;
            if (remaining <= TimeSpan.Zero)
            {
                // The stuck ltfs may be mid-flush. Caller must not move the cartridge.
                Log.Error("Release: ltfs {Pids} on {Path} (drive {DriveId}) still running after {Elapsed:F0}s — the cartridge stays locked in the drive",
                    string.Join(",", alive), changerPath, driveId, elapsed.Elapsed.TotalSeconds);
                return new LtfsRelease(alive, DaemonExited: false);
            }

            // Waits in slices of at most 30 s so progress gets logged. Example: with 70 s left,
            // the slices are 30, 30 and 10 s.
            alive = await LtfsProcesses.WaitForExitAsync(alive, remaining < ReleaseHeartbeat ? remaining : ReleaseHeartbeat, cancellationToken);
            if (alive.Count > 0)
            {
                Log.Info("Release: ltfs {Pids} on {Path} (drive {DriveId}) still writing its index — {Elapsed:F0}s elapsed",
                    string.Join(",", alive), changerPath, driveId, elapsed.Elapsed.TotalSeconds);
            }
        }

        Log.Info("Release: ltfs on {Path} (drive {DriveId}) exited after {Elapsed:F1}s", changerPath, driveId, elapsed.Elapsed.TotalSeconds);
        return new LtfsRelease([], DaemonExited: true);
    }

    /// <summary>
    /// Allows medium removal on the drive again (<c>mt-st unlock</c>), best-effort, so the changer
    /// stops rejecting the unload with MEDIUM REMOVAL PREVENTED (ASC 53h).
    /// </summary>
    private async Task allowMediumRemovalAsync(int driveId, string changerPath, CancellationToken cancellationToken)
    {
        try
        {
            var unlock = await executeCommand(MtCommand, $"-f {changerPath} unlock",
                cancellationToken, timeout: TimeSpan.FromMinutes(1), ignoreExitCode: true);
            // A non-zero exit is only logged; the unload goes on either way.
            if (unlock.ExitCode == 0)
            {
                Log.Info("Release: allowed medium removal on {Path} (drive {DriveId})", changerPath, driveId);
                return;
            }

            Log.Warn("Release: '{Command} -f {Path} unlock' exited with {ExitCode}: {Error}",
                MtCommand, changerPath, unlock.ExitCode, (unlock.Error + unlock.Output).Trim());
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Warn(ex, "Release: allowing medium removal on {Path} (drive {DriveId}) failed", changerPath, driveId);
        }
    }

    /// <summary>
    /// Rewinds the tape and ejects the cartridge from the drive (<c>mt-st offline</c>), best-effort.
    /// The robot move by mtx follows afterwards.
    /// </summary>
    private async Task ejectInDriveAsync(int driveId, string changerPath, CancellationToken cancellationToken)
    {
        var elapsed = Stopwatch.StartNew();
        try
        {
            // offline rewinds before it ejects, and the 15 minute cap leaves room for the rewind.
            // On a non-zero exit the unload still proceeds and mtx performs the eject.
            var offline = await executeCommand(MtCommand, $"-f {changerPath} offline",
                cancellationToken, timeout: TimeSpan.FromMinutes(15), ignoreExitCode: true);
            if (offline.ExitCode == 0)
            {
                Log.Info("Unload: drive {DriveId} ({Path}) rewound and ejected the cartridge in {Elapsed:F0}s — robot move follows",
                    driveId, changerPath, elapsed.Elapsed.TotalSeconds);
            }
            else
            {
                Log.Warn("Unload: '{Command} -f {Path} offline' (drive {DriveId}) exited with {ExitCode} after {Elapsed:F0}s: {Error} — leaving the eject to the changer",
                    MtCommand, changerPath, driveId, offline.ExitCode, elapsed.Elapsed.TotalSeconds, (offline.Error + offline.Output).Trim());
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Warn(ex, "Unload: ejecting in drive {DriveId} ({Path}) failed — leaving the eject to the changer", driveId, changerPath);
        }
    }

    /// <summary>
    /// Releases the LTFS volumes of all mapped drives in parallel: unmounts them and waits for their
    /// ltfs processes to exit.
    /// </summary>
    public async Task ReleaseMountsAsync(CancellationToken cancellationToken)
    {
        // All mapped drives are released at the same time. A failure or timeout counts as not
        // released without stopping the others, but cancellation propagates through WhenAll.
        var results = await Task.WhenAll(_changerMapping.Where(kv => !string.IsNullOrEmpty(kv.Value)).Select(async kv =>
        {
            try
            {
                var release = await releaseLtfsAsync(kv.Key, kv.Value, LtfsReleaseTimeout, cancellationToken);
                return release.Alive.Count == 0;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Log.Error(ex, "Release: releasing drive {DriveId} ({Path}) failed", kv.Key, kv.Value);
                return false;
            }
        }).ToList());

        // Logs the number of drives with no ltfs process left alive, out of all mapped drives.
        Log.Info("Release: LTFS released on {Released} of {Total} drives", results.Count(r => r), results.Length);
    }
    #endregion
}
