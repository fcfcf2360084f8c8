/*
 * Builds the ltfs mount options and loads tapes for scans. LoadDriveForScanAsync takes the result
 * of loadDriveCoreAsync. For a read-only mount it judges writability from the mount and the mt
 * status taken before the mount, and remounts read-write when that cannot be judged.
 * tryMountReadOnlyAsync makes the read-only attempt; on failure it unmounts and waits for ltfs to
 * exit, then returns null.
 */
namespace ZalreLor.Library;

public partial class MediaChangerTool
{
    /// <summary>
    /// Sync type passed to ltfs as <c>-o sync_type=...</c>.
    /// Null means no sync_type option, so ltfs keeps its built-in default.
    /// </summary>
    public string? LtfsSyncTypeInEffect => _ltfsSyncType;

    private string ltfsMountOptions(bool readOnly)
    {
        // Example: read-only with a sync type set gives " -o ro -o sync_type=<type>". The leading
        // space lets the string follow the devname option directly.
        var options = readOnly ? " -o ro" : "";
        if (_ltfsSyncType is not null)
            options += $" -o sync_type={_ltfsSyncType}";
        return options;
    }

    /// <summary>
    /// Loads a tape for a drive scan. When the tape was mounted read-only, its writability is read
    /// from the mount and the drive status; if that cannot be read, the tape is remounted read-write.
    /// If the post-mount handling fails, the tape is unloaded again before the error is rethrown.
    /// </summary>
    /// <returns>
    /// The FUSE mount path, whether the mount is read-only, and the writability when it could be read.
    /// </returns>
    public async Task<ScanMount> LoadDriveForScanAsync(DriveSlot drive, LibrarySlot slot, bool readOnly, CancellationToken cancellationToken)
    {
        var (mountPath, wasReadOnly, tapeDeviceStatus) = await loadDriveCoreAsync(drive, slot, readOnly, cancellationToken);
        // A read-write mount needs no probe, so its writability stays null.
        if (!wasReadOnly)
            return new ScanMount(mountPath, false, null);

        try
        {
            // The write-protect flag comes from the mt-st status taken before the mount.
            var writeProtected = MtStatus.IsWriteProtected(tapeDeviceStatus.ExitCode, tapeDeviceStatus.Output);
            var writability = TapeWritabilityProbe.Read(mountPath, writeProtected, out var why);
            if (writability is not null)
            {
                Log.Info("LoadDriveForScanAsync: tape {Label} mounted read-only for the scan — {Verdict} ({Reason}; {Available} bytes available)",
                    slot.Label, writability.IsWritable ? "writable" : "NOT writable", writability.Reason, writability.AvailableBytes);
                return new ScanMount(mountPath, true, writability);
            }

            Log.Info("LoadDriveForScanAsync: tape {Label} — writability can't be read: {Why} (mt-st status before mount: exit {ExitCode}{MtError}); remounting read-write",
                slot.Label, why, tapeDeviceStatus.ExitCode,
                string.IsNullOrWhiteSpace(tapeDeviceStatus.Error) ? "" : ", " + tapeDeviceStatus.Error.Trim());
            // Used when the mount and drive status give no verdict. The returned mount is
            // read-write, and writability stays null.
            return new ScanMount(await remountReadWriteAsync(drive, slot, cancellationToken), false, null);
        }
        catch (Exception ex)
        {
            // Any failure in this block, including a failed remount, leads to an attempt to unload
            // the tape so it is not left in the drive. The original error is rethrown afterwards.
            Log.Error(ex, "LoadDriveForScanAsync: post-mount setup failed for tape {Label} on drive {DriveId}; attempting recovery unload",
                slot.Label, drive.Id);
            // Skips the unload when the drive object already shows empty.
            if (!drive.IsEmpty)
            {
                try
                {
                    await UnloadDriveAsync(drive, cancellationToken);
                }
                catch (Exception unloadEx)
                {
                    // A second failure is only logged, so the caller sees the original error.
                    Log.Error(unloadEx, "LoadDriveForScanAsync: recovery unload also failed for drive {DriveId} — drive may be stuck", drive.Id);
                }
            }
            throw;
        }
    }

    /// <summary>
    /// Moves the cartridge of <paramref name="slot"/> into <paramref name="drive"/>, formats a blank
    /// medium when auto-format is on, and mounts it (read-only first when asked). The drive status
    /// taken before the mount is returned. On failure the tape is unloaded again.
    /// </summary>
    private async Task<(string MountPath, bool WasReadOnly, CommandOutput TapeDeviceStatus)> loadDriveCoreAsync(
        DriveSlot drive, LibrarySlot slot, bool readOnly, CancellationToken cancellationToken)
    {
        if (!_changerMapping.TryGetValue(drive.Id, out var changerPath) || string.IsNullOrEmpty(changerPath))
            throw new InvalidOperationException("Changer path not found");

        await _changerLock.WaitAsync(cancellationToken);
        try
        {
            Log.Info("LoadDriveAsync: loading tape {Label} from slot {SlotId} into drive {DriveId}", slot.Label, slot.Id, drive.Id);
            await executeCommand("mtx", $"-f {_libraryDevice} load {slot.Id} {drive.Id}", cancellationToken);
        }
        finally
        {
            _changerLock.Release();
        }

        drive.IsEmpty = false;
        drive.Label = slot.Label;
        drive.OriginSlotId = slot.Id;

        try
        {
            var status = await executeCommand(MtCommand, $"-f {changerPath} status", cancellationToken,
                timeout: TimeSpan.FromSeconds(30), ignoreExitCode: true);
            recordDriveStatus(drive.Id, changerPath, "after load", status);

            if (_autoFormat && await probeMediumAsync(changerPath, cancellationToken) == ETapeMediumKind.Blank)
            {
                Log.Warn("LoadDriveAsync: tape {Label} in drive {DriveId} is blank — formatting it (autoFormat)", slot.Label, drive.Id);
                await executeCommand("mkltfs", $"-s \"{slot.Label[..Math.Min(6, slot.Label.Length)]}\" -d {changerPath} -b {_blockSize} -f", cancellationToken);
            }

            string? mountPath = readOnly ? await tryMountReadOnlyAsync(drive, slot, changerPath, cancellationToken) : null;
            bool wasReadOnly = mountPath is not null;
            mountPath ??= await mountAsync(drive, slot, cancellationToken);
            verifyMountedVolume(drive, slot, changerPath, mountPath);
            return (mountPath, wasReadOnly, status);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "LoadDriveAsync: mounting tape {Label} in drive {DriveId} failed; unloading it again", slot.Label, drive.Id);
            try
            {
                await UnloadDriveAsync(drive, CancellationToken.None);
            }
            catch (Exception unloadEx)
            {
                Log.Error(unloadEx, "LoadDriveAsync: recovery unload of drive {DriveId} failed", drive.Id);
            }
            throw;
        }
    }

    /// <summary>
    /// Tries a read-only LTFS mount of the loaded tape. On failure, cleans up what the failed mount left
    /// behind and returns null.
    /// </summary>
    private async Task<string?> tryMountReadOnlyAsync(DriveSlot drive, LibrarySlot slot, string changerPath, CancellationToken cancellationToken)
    {
        try
        {
            return await mountAsync(drive, slot, cancellationToken, readOnly: true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failed mount can leave ltfs alive; unmount and wait for it to exit.
            Log.Warn(ex, "LoadDriveAsync: read-only LTFS mount of tape {Label} in drive {DriveId} ({Path}) failed — falling back to a read-write mount",
                slot.Label, drive.Id, changerPath);
            try
            {
                // The pids are read before the umount so the wait covers the ltfs left by the
                // failed mount. Cleanup errors are only logged, and the method returns null either
                // way.
                var ltfsPids = LtfsProcesses.Find(changerPath);
                if (await isMountedAsync(changerPath, cancellationToken))
                {
                    await executeCommand("umount", $"ltfs:{changerPath}", cancellationToken);
                }
                await waitForLtfsExitAsync(changerPath, ltfsPids, slot.Label, cancellationToken);
            }
            catch (Exception cleanupEx) when (cleanupEx is not OperationCanceledException)
            {
                Log.Warn(cleanupEx, "LoadDriveAsync: cleanup after the failed read-only mount of {Path} failed", changerPath);
            }
            return null;
        }
    }
}
