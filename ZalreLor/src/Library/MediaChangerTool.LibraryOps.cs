/*
 * Empties the library's drives and checks that each drive id maps to the device that really holds
 * its tape. ResetAsync rereads the changer status in a loop and passes each loaded drive to
 * UnloadDriveAsync. UnloadDriveAsync first releases any ltfs mount and may eject the cartridge. It
 * then asks mtx, under _changerLock, to move the cartridge back, and confirms the drive is empty,
 * retrying with back-off. When no drive reports a tape, validateDriveMappingAsync compares each
 * device's own mt status with the changer's view. verifyMountedVolume does the same kind of check
 * at mount time, comparing the volume serial with the barcode.
 */
using System.Diagnostics;

namespace ZalreLor.Library;

public partial class MediaChangerTool
{
    #region Library Operations

    /// <summary>
    /// Unloads every drive that holds a tape, one drive at a time, and re-reads the slots until
    /// every drive reports empty. Afterwards the drive→device mapping is validated.
    /// </summary>
    /// <param name="cancellationToken">Cancels the whole reset.</param>
    /// <returns>The slot state after every drive is empty.</returns>
    public async Task<List<ISlot>> ResetAsync(CancellationToken cancellationToken = default)
    {
        var totalStopwatch = Stopwatch.StartNew();
        // unloaded counts tapes moved over all passes. total is the step count shown in the logs;
        // each pass sets it to the tapes already unloaded plus those still loaded.
        var unloaded = 0;
        var total = 0;

        // Each pass rereads the changer status. The method returns only once mtx reports every
        // drive empty, so a drive that still shows a tape after its unload is tried again on the
        // next pass.
        while (true)
        {
            var slots = await getSlotsInternalAsync(cancellationToken);
            var drives = slots.OfType<DriveSlot>().ToList();
            var loadedDrives = drives.Where(d => !d.IsEmpty).ToList();
            if (loadedDrives.Count == 0)
            {
                if (unloaded == 0)
                    Log.Info("ResetAsync: all {DriveCount} drives are empty — nothing to unload", drives.Count);
                else
                    Log.Info("ResetAsync: library reset complete — unloaded {Count} tapes in {Elapsed:F0}s",
                        unloaded, totalStopwatch.Elapsed.TotalSeconds);

                // Validation runs only at this point, when the changer shows every drive empty. It
                // throws DriveMappingException on problems, so a reset can fail even though all
                // tapes were unloaded.
                await validateDriveMappingAsync(drives, cancellationToken);
                return slots;
            }

            cancellationToken.ThrowIfCancellationRequested();
            // Example: a first pass with 0 unloaded and 3 loaded gives total 3. If a second pass
            // then finds 1 still loaded, total becomes 4 and that step logs as 4/4.
            total = unloaded + loadedDrives.Count;
            Log.Info("ResetAsync: {Loaded} of {DriveCount} drives hold a tape — unloading: {Drives}",
                loadedDrives.Count, drives.Count, string.Join(", ", loadedDrives.Select(describeDrive)));

            foreach (var driveInUse in loadedDrives)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var step = unloaded + 1;
                Log.Info("ResetAsync: [{Step}/{Total}] unloading {Drive}", step, total, describeDrive(driveInUse));

                var stepStopwatch = Stopwatch.StartNew();
                // A linked source lets either the end of this step or cancelling the whole reset
                // stop the heartbeat. The unload itself gets the outer token, not this one.
                using var heartbeatCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                var heartbeat = logResetHeartbeatAsync(driveInUse, step, total, stepStopwatch, heartbeatCts.Token);
                try
                {
                    await UnloadDriveAsync(driveInUse, cancellationToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Log.Error(ex, "ResetAsync: [{Step}/{Total}] unloading drive {DriveId} failed after {Elapsed:F0}s",
                        step, total, driveInUse.Id, stepStopwatch.Elapsed.TotalSeconds);
                    // A failed unload ends the whole reset. Drives not yet reached in this pass
                    // stay loaded.
                    throw;
                }
                finally
                {
                    // Cancelling and then awaiting in finally means no heartbeat line appears
                    // after this step's result, whether it succeeded or threw. The heartbeat
                    // catches its own cancellation, so the await does not throw.
                    heartbeatCts.Cancel();
                    await heartbeat;
                }

                // Counted only after the unload returned, so a throwing step never raises the step
                // numbers of later logs.
                unloaded++;
                Log.Info("ResetAsync: [{Step}/{Total}] drive {DriveId} unloaded in {Elapsed:F0}s",
                    step, total, driveInUse.Id, stepStopwatch.Elapsed.TotalSeconds);
            }
        }
    }

    /// <summary>
    /// Checks after a reset that the drive→device mapping holds, using the <c>mt status</c> of every
    /// mapped device. Mismatches throw <see cref="DriveMappingException"/>.
    /// </summary>
    private async Task validateDriveMappingAsync(IReadOnlyList<DriveSlot> drives, CancellationToken cancellationToken)
    {
        // Per device: true means empty, false means loaded, null means mt status failed or gave no
        // verdict. Devices whose node does not exist get no entry at all.
        var emptiness = new Dictionary<string, bool?>(StringComparer.Ordinal);
        // Several drive ids can share one device. Each distinct device is queried once, and its
        // output is recorded for every drive mapped to it.
        foreach (var device in _changerMapping.Values.Where(d => !string.IsNullOrEmpty(d)).Distinct())
        {
            // A missing device node is not queried. The validator receives File.Exists and can
            // judge such devices itself.
            if (!File.Exists(device)) continue;
            try
            {
                var status = await executeCommand(MtCommand, $"-f {device} status", cancellationToken,
                    timeout: TimeSpan.FromSeconds(30), ignoreExitCode: true);
                emptiness[device] = MtStatus.IsDriveEmpty(status.ExitCode, status.Output, status.Error);
                recordDeviceStatus(device, "mapping check", status);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Log.Debug(ex, "validateDriveMapping: mt status of {Device} failed", device);
                emptiness[device] = null;
            }
        }

        // The validator gets a lookup function rather than the dictionary. GetValueOrDefault
        // returns null for devices that were never queried.
        var (problems, warnings) = DriveMappingValidator.ValidateAfterReset(
            drives.Select(d => d.Id).ToList(), _changerMapping, File.Exists, device => emptiness.GetValueOrDefault(device));

        foreach (var warning in warnings)
            Log.Warn("Drive mapping: {Warning}", warning);
        if (problems.Count > 0)
        {
            foreach (var problem in problems)
                Log.Fatal("Drive mapping: {Problem}", problem);
            throw new DriveMappingException(problems);
        }

        // One line with the whole mapping in effect.
        var mapping = string.Join(", ", drives.OrderBy(d => d.Id).Select(d => $"{d.Id}→{_changerMapping[d.Id]}"));
        // A drive counts as checked only when its device gave a definite empty or loaded answer.
        // Example: with 3 drives and one device timing out, the count is 2 and the "2 of 3 drives
        // only" warning is logged.
        var checkedCount = drives.Count(d => emptiness.TryGetValue(_changerMapping[d.Id], out var e) && e is not null);
        if (checkedCount == drives.Count)
            Log.Info("Drive mapping verified: {Mapping}", mapping);
        else if (checkedCount == 0)
            Log.Warn("Drive mapping NOT verified — no drive answered {Command} status: {Mapping}", MtCommand, mapping);
        else
            Log.Warn("Drive mapping verified for {Checked} of {Total} drives only: {Mapping}",
                checkedCount, drives.Count, mapping);
    }

    /// <summary>
    /// After a mount, reads the volume serial out of the FUSE mount's xattrs and compares it with
    /// the cartridge barcode. A mismatch throws <see cref="DriveMappingException"/>.
    /// </summary>
    private void verifyMountedVolume(DriveSlot drive, LibrarySlot slot, string changerPath, string mountPath)
    {
        // Tries the attribute name with the user. prefix first, then without it. serial is null
        // when neither can be read, and CheckMountedVolume decides what that means.
        var serial = LtfsXattr.TryGet(mountPath, "user.ltfs.volumeSerial")
                     ?? LtfsXattr.TryGet(mountPath, "ltfs.volumeSerial");
        // _knownLabels comes from the last status read, so it holds the barcodes the changer
        // reported at that time.
        var (problem, warning) = DriveMappingValidator.CheckMountedVolume(slot.Label, serial, _knownLabels);

        if (warning is not null)
            Log.Warn("LoadDriveAsync: drive {DriveId} ({Path}): {Warning}", drive.Id, changerPath, warning);
        if (problem is not null)
        {
            Log.Fatal("LoadDriveAsync: drive {DriveId} ({Path}): {Problem}", drive.Id, changerPath, problem);
            throw new DriveMappingException([$"drive {drive.Id} ({changerPath}): {problem}"]);
        }
    }

    /// <summary>One-line description of a drive for the reset log: id, device, tape, slot.</summary>
    private string describeDrive(DriveSlot drive)
    {
        var tape = string.IsNullOrEmpty(drive.Label) ? "<no barcode>" : drive.Label;
        var device = _changerMapping.TryGetValue(drive.Id, out var p) && !string.IsNullOrEmpty(p) ? p : "<unmapped>";
        // OriginSlotId is -1 when mtx did not name the source slot; see getSlotsNoLockAsync.
        var origin = drive.OriginSlotId >= 0 ? $"slot {drive.OriginSlotId}" : "unknown slot";
        return $"drive {drive.Id} ({device}): tape {tape} → {origin}";
    }

    /// <summary>
    /// Logs a periodic "still working" line while a drive's unload is in progress. Cancelled by the
    /// caller once the unload returns (or fails, or the whole reset is cancelled).
    /// </summary>
    private static async Task logResetHeartbeatAsync(DriveSlot drive, int step, int total, Stopwatch elapsed, CancellationToken cancellationToken)
    {
        // The id and label are copied up front because UnloadDriveAsync clears the drive's label
        // when it finishes.
        var driveId = drive.Id;
        var label = drive.Label;
        try
        {
            while (true)
            {
                // Task.Delay throws on cancellation, which ends the loop. A drive that unloads
                // within 30 seconds produces no heartbeat line.
                await Task.Delay(ResetHeartbeatInterval, cancellationToken);
                Log.Info("ResetAsync: [{Step}/{Total}] still unloading drive {DriveId} (tape {Label}) — {Elapsed:F0}s elapsed",
                    step, total, driveId, label, elapsed.Elapsed.TotalSeconds);
            }
        }
        catch (OperationCanceledException)
        {
            // Unload finished; stop logging.
        }
    }

    /// <summary>
    /// Unloads the tape from a drive and verifies the drive is empty afterwards. The library can
    /// reject the unload while the drive is not ready to release the cartridge; the tape is then
    /// still in the drive, so we back off exponentially and retry before declaring a jam.
    /// </summary>
    public async Task UnloadDriveAsync(DriveSlot drive, CancellationToken cancellationToken = default)
    {
        // Plain rejections wait 1, 2, 4 … seconds, capped at 256. Attempts 1–8 wait 255 s in total
        // and attempts 9–29 wait 256 s each, so a run to a jam waits about 5631 s, roughly 94
        // minutes.
        const int maxAttempts = 30;
        const int preventedRetryLimit = 3;
        const int driveBusyMaxDelaySeconds = 256;

        // changerPath stays null for a drive with no mapping. The release, unlock and eject steps
        // are then skipped and only mtx is used.
        _changerMapping.TryGetValue(drive.Id, out var changerPath);
        var hasChangerPath = !string.IsNullOrEmpty(changerPath);

        // Let the ltfs that wrote to this drive finish its LTFS index flush, release the FUSE
        // mount and exit before the cartridge is moved.
        var prevented = 0;
        if (hasChangerPath)
        {
            // Unmounts and waits up to LtfsReleaseTimeout, 20 minutes by default, for every ltfs
            // process on the device to write its index and exit.
            var release = await releaseLtfsAsync(drive.Id, changerPath!, LtfsReleaseTimeout, cancellationToken);
            if (release.Alive.Count > 0)
            {
                // Moving it now would hand the robot a cartridge whose index may never reach the tape.
                throw new TapeRemovalPreventedException(drive.Id,
                    $"ltfs {string.Join(",", release.Alive)} for {changerPath} (drive {drive.Id}) did not exit within " +
                    $"{LtfsReleaseTimeout.TotalMinutes:F0} min after umount — not moving the cartridge while it may still be " +
                    $"writing the LTFS index. Check 'pgrep -a ltfs' and the ltfs log.");
            }

            // Alive is empty here, so DaemonExited is false only when no ltfs process was found at
            // all. Only in that case is removal allowed explicitly before the first move.
            if (!release.DaemonExited)
            {
                await allowMediumRemovalAsync(drive.Id, changerPath!, cancellationToken);
            }

            // The cartridge is unmounted; rewind and eject it now, leaving it already ejected for the robot. Best-effort.
            if (_ejectBeforeUnload)
                await ejectInDriveAsync(drive.Id, changerPath!, cancellationToken);
        }

        // MEDIUM REMOVAL PREVENTED (ASC 53h) is retried a few times, each time after checking that no
        // ltfs uses the drive and allowing medium removal again; other rejections back off exponentially.
        var attempt = 1;
        while (attempt <= maxAttempts)
        {
            var unloadAccepted = false;
            Exception? preventedError = null;
            // The lock is taken for each attempt and released before any pause, so status reads
            // and other drives' moves can run during the back-off.
            await _changerLock.WaitAsync(cancellationToken);
            try
            {
                // The tape goes back to drive.OriginSlotId, the slot the changer reported it came
                // from; when the changer named none, to the first empty storage slot.
                var slotId = drive.OriginSlotId >= 0 ? drive.OriginSlotId
                    : (await getSlotsNoLockAsync(cancellationToken)).OfType<LibrarySlot>().First(s => s.IsEmpty && !s.IsSpecialTape).Id;
                await executeCommand("mtx", $"-f {_libraryDevice} unload {slotId} {drive.Id}", cancellationToken);
                unloadAccepted = true;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // "is Empty" in the error means the drive holds no tape. The loop ends and the
                // drive is marked empty, as after a successful move.
                if (ex.Message.Contains("is Empty", StringComparison.OrdinalIgnoreCase))
                {
                    Log.Warn(ex, "UnloadDriveAsync: mtx unload attempt {Attempt}/{Max} for drive {DriveId} (slot {SlotId}) reports drive already empty — treating as unloaded",
                        attempt, maxAttempts, drive.Id, drive.OriginSlotId);
                    break;
                }

                if (MtxSense.IsMediumRemovalPrevented(ex.Message))
                {
                    prevented++;
                    preventedError = ex;
                    Log.Warn("UnloadDriveAsync: drive {DriveId} (slot {SlotId}) refuses to release the cartridge — medium removal prevented (ASC 53h), refusal {Count}/{Max}",
                        drive.Id, drive.OriginSlotId, prevented, preventedRetryLimit);
                }
                else
                {
                    Log.Warn(ex, "UnloadDriveAsync: mtx unload attempt {Attempt}/{Max} rejected for drive {DriveId} (slot {SlotId}) — will retry after back-off",
                        attempt, maxAttempts, drive.Id, drive.OriginSlotId);
                }
            }
            finally
            {
                _changerLock.Release();
            }

            // An accepted unload counts as done only if the drive is then found empty. If a tape
            // is still there, preventedError is null and the plain back-off path below runs.
            if (unloadAccepted && !await isStillLoadedAfterUnloadAsync(drive, changerPath, cancellationToken))
                break;

            if (preventedError is not null)
            {
                // Three refusals end the unload even if attempts remain. Refusals and plain
                // rejections share the attempt counter.
                if (prevented >= preventedRetryLimit || attempt == maxAttempts)
                {
                    Log.Error("UnloadDriveAsync: drive {DriveId} still refuses to release the cartridge after {Count} attempts",
                        drive.Id, prevented);

                    throw new TapeRemovalPreventedException(drive.Id,
                        $"Drive {drive.Id} ({changerPath}) keeps preventing medium removal (ASC 53h) although no ltfs process uses it " +
                        $"and removal was allowed again. Check 'pgrep -a ltfs' and 'fuser -v {changerPath}'; then try " +
                        $"'{MtCommand} -f {changerPath} unlock' or 'sg_prevent --allow {changerPath}', or reset the drive from the library panel.",
                        preventedError);
                }

                // Only reopen removal once no ltfs uses the drive any more.
                if (hasChangerPath && (await releaseLtfsAsync(drive.Id, changerPath!,
                        LtfsReleaseTimeout, cancellationToken)).Alive.Count == 0)
                {
                    await allowMediumRemovalAsync(drive.Id, changerPath!, cancellationToken);

                    if (_ejectBeforeUnload)
                        await ejectInDriveAsync(drive.Id, changerPath!, cancellationToken);
                }

                await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);
            }
            else
            {
                // On the last attempt, a plain rejection or a tape still in the drive becomes a
                // TapeJammedException.
                if (attempt == maxAttempts)
                {
                    Log.Error("Tape still in drive {DriveId} (slot {SlotId}) after {Max} attempts — declaring tape jam",
                        drive.Id, drive.OriginSlotId, maxAttempts);
                    throw new TapeJammedException(drive.Id, drive.OriginSlotId);
                }

                // Example: attempt 1 waits 1 s and attempt 4 waits 8 s. From attempt 9 on, 1 << 8
                // reaches the 256 s cap.
                var delaySeconds = Math.Min(driveBusyMaxDelaySeconds, 1 << (attempt - 1));
                Log.Warn("Tape still in drive {DriveId} after attempt {Attempt}/{Max} — waiting {Delay}s before retry (LTFS index flush / MEDIUM REMOVAL PREVENTED in progress?)",
                    drive.Id, attempt, maxAttempts, delaySeconds);
                await Task.Delay(TimeSpan.FromSeconds(delaySeconds), cancellationToken);
                preventedError = null;
            }

            attempt++;
        }

        // Refreshing the in-memory state avoids a follow-up GetSlotsAsync just to learn the drive is empty.
        drive.IsEmpty = true;
        drive.Label = string.Empty;
        drive.OriginSlotId = -1;
    }

    /// <summary>
    /// Returns whether <paramref name="drive"/> still holds a tape. Uses <c>mt-st status</c> on the
    /// drive's device; if that is inconclusive or the device is unknown, falls back to <c>mtx status</c>,
    /// serialized with the other changer commands.
    /// </summary>
    private async Task<bool> isStillLoadedAfterUnloadAsync(DriveSlot drive, string? changerPath, CancellationToken cancellationToken)
    {
        if (!string.IsNullOrEmpty(changerPath))
        {
            try
            {
                var status = await executeCommand(MtCommand, $"-f {changerPath} status",
                    cancellationToken, timeout: TimeSpan.FromSeconds(30), ignoreExitCode: true);
                // IsDriveEmpty gives true, false or null. Only null, meaning inconclusive, falls
                // through to asking the changer.
                var isEmpty = MtStatus.IsDriveEmpty(status.ExitCode, status.Output, status.Error);
                // Recorded even when inconclusive, so GetLastDriveStatuses shows the latest
                // reading after an unload.
                recordDriveStatus(drive.Id, changerPath!, "after unload", status);
                if (isEmpty is not null)
                    return !isEmpty.Value;

                Log.Debug("UnloadDriveAsync: mt status of {Path} inconclusive (exit {ExitCode}: {Error}) — asking the changer",
                    changerPath, status.ExitCode, status.Error.Trim());
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Log.Debug(ex, "UnloadDriveAsync: mt status of {Path} failed — asking the changer", changerPath);
            }
        }

        // The lock is taken here and getSlotsNoLockAsync is called because SemaphoreSlim is not
        // reentrant. UnloadDriveAsync has already released the lock before calling this method.
        await _changerLock.WaitAsync(cancellationToken);
        try
        {
            var slots = await getSlotsNoLockAsync(cancellationToken);
            // Checks both the id and the type, because a storage slot can carry the same number as
            // a drive.
            return slots.Where(s => s.Id == drive.Id && !s.IsEmpty).Any(s => s is DriveSlot);
        }
        finally
        {
            _changerLock.Release();
        }
    }
    #endregion
}
