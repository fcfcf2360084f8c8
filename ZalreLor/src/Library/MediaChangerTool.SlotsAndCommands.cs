/*
 * Talks to the changer and the drives through external commands. executeCommand is the one way
 * processes are run here. It captures standard output and error, enforces an optional time limit
 * by killing the process tree, and by default turns a non-zero exit into an exception. Slot state
 * comes from parsing mtx status with elementRegex, under _changerLock unless the caller already
 * holds it. Each read also refreshes the barcodes used by mount verification. FormatAsync builds a
 * new LTFS volume on a loaded cartridge and mounts it, and probeMediumAsync classifies a drive's
 * first blocks.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace ZalreLor.Library;

public partial class MediaChangerTool
{
    private static async Task<ETapeMediumKind> probeMediumAsync(string drivePath, CancellationToken cancellationToken)
    {
        // Read the first blocks of the medium directly from the drive device.
        var probe = await executeCommand("dd", $"if={drivePath} bs=64k count=5", cancellationToken, ignoreExitCode: true);
        var kind = LtfsProbe.Classify(probe.Output, probe.Error);
        if (kind != ETapeMediumKind.Blank)
        {
            Log.Warn("probeMediumAsync: {Path} probed as {Kind} (dd exit {ExitCode}): {Stderr}",
                drivePath, kind, probe.ExitCode, probe.Error.Trim());
        }
        return kind;
    }

    /// <summary>
    /// Formats the tape loaded in <paramref name="drive"/> with a new LTFS file system and mounts it.
    /// <paramref name="slot"/> must be loaded in <paramref name="drive"/> and must carry a barcode.
    /// </summary>
    public async Task<string> FormatAsync(DriveSlot drive, LibrarySlot slot, CancellationToken cancellationToken)
    {
        // The drive must report this slot as its tape's origin, so a slot object that no longer
        // matches the drive cannot cause another cartridge to be formatted.
        if (drive.IsEmpty || drive.OriginSlotId != slot.Id)
            throw new InvalidOperationException($"FormatAsync: tape {slot.Label} is not loaded in drive {drive.Id}");
        if (!_changerMapping.TryGetValue(drive.Id, out var changerPath) || string.IsNullOrEmpty(changerPath))
            throw new InvalidOperationException("Changer path not found");
        if (string.IsNullOrEmpty(slot.Label))
            throw new InvalidOperationException("FormatAsync: refusing to format a cartridge without a barcode");

        Log.Warn("FormatAsync: reformatting drained tape {Label} in drive {DriveId} ({Path})", slot.Label, drive.Id, changerPath);

        // The mounted volume is unmounted first so that mkltfs has the device to itself.
        if (await isMountedAsync(changerPath!, cancellationToken))
            await executeCommand("umount", $"ltfs:{changerPath}", cancellationToken);

        // -f makes mkltfs overwrite the tape even though it is already formatted;
        // the barcode is used as volume serial.
        await executeCommand("mkltfs", $"-s \"{slot.Label[..Math.Min(6, slot.Label.Length)]}\" -d {changerPath} -b {_blockSize} -f", cancellationToken);

        // Mounted read-write, and the new volume serial is then checked against the barcode the
        // same way as after a load.
        var mountPath = await mountAsync(drive, slot, cancellationToken, false);
        verifyMountedVolume(drive, slot, changerPath!, mountPath);
        Log.Info("FormatAsync: tape {Label} reformatted and mounted at {MountPath}", slot.Label, mountPath);
        return mountPath;
    }

    /// <returns>
    /// All slots of the library, leaving out drives that have no entry in the device mapping.
    /// </returns>
    public async Task<List<ISlot>> GetSlotsAsync(CancellationToken cancellationToken)
    {
        // Unmapped drives are left out so callers only see drives they can use. ResetAsync reads
        // getSlotsInternalAsync directly, so it still unloads unmapped drives.
        return (await getSlotsInternalAsync(cancellationToken))
            .Where(s => s is not DriveSlot drive || _changerMapping.ContainsKey(drive.Id))
            .ToList();
    }

    /// <returns>
    /// <list type="bullet">
    /// <item>
    /// <description><see cref="LibrarySlot"/> for each storage element in the library,
    /// indicating if it is full with a tape and its barcode if known (empty if unknown or empty).</description>
    /// </item>
    /// <item>
    /// <description><see cref="DriveSlot"/> for each tape drive element in the library,
    /// indicating if it is full with a tape and its barcode if known (empty if unknown or empty),
    /// and the original slot id from which the tape was loaded (-1 if unknown or empty).</description>
    /// </item>
    /// </list>
    /// </returns>
    private async Task<List<ISlot>> getSlotsInternalAsync(CancellationToken cancellationToken)
    {
        // Serialize with mount/load/unload commands.
        await _changerLock.WaitAsync(cancellationToken);
        try
        {
            return await getSlotsNoLockAsync(cancellationToken);
        }
        finally
        {
            _changerLock.Release();
        }
    }

    private async Task<List<ISlot>> getSlotsNoLockAsync(CancellationToken cancellationToken)
    {
        // Runs with the default exit check, so a failing changer throws instead of returning an
        // empty slot list.
        var status = await executeCommand("mtx", $"-f {_libraryDevice} status", cancellationToken);
        // Trim also removes a trailing carriage return from each line.
        var lines = status.Output.Split('\n').Select(l => l.Trim()).ToArray();

        List<ISlot> slots = [];
        foreach (var line in lines)
        {
            var match = elementRegex().Match(line);
            // Lines that do not match, such as headers, are skipped.
            if (match.Success)
            {
                switch (match.Groups["Type"].Value)
                {
                    case "Data Transfer":
                        slots.Add(new DriveSlot
                        {
                            Id = int.Parse(match.Groups["SlotId"].Value),
                            IsEmpty = match.Groups["Status"].Value == "Empty",
                            Label = match.Groups["VolumeTag"].Value,
                            OriginSlotId = int.TryParse(match.Groups["OriginalSlotId"].Value, out var originSlotId) ? originSlotId : -1
                        });
                        break;
                    case "Storage":
                        slots.Add(new LibrarySlot
                        {
                            Id = int.Parse(match.Groups["SlotId"].Value),
                            IsEmpty = match.Groups["Status"].Value == "Empty",
                            Label = match.Groups["VolumeTag"].Value,
                            IsSpecialTape = match.Groups["Extended"].Success
                        });
                        break;
                    default:
                        throw new Exception("Unknown element type: " + match.Groups["Type"].Value);
                }
            }
        }

        // Refresh the set of known cartridge barcodes.
        _knownLabels = slots.Select(s => s.Label).Where(l => !string.IsNullOrEmpty(l))
            .ToHashSet(StringComparer.Ordinal);
        return slots;
    }

    /// <summary>
    /// Example: "Storage Element 3:Full :VolumeTag=ABC123L8" gives Type Storage, SlotId 3, Status
    /// Full and VolumeTag ABC123L8. A drive line can add "(Storage Element 3 Loaded)", which fills
    /// OriginalSlotId.
    /// </summary>
    [GeneratedRegex(@"\s?(?<Type>Storage|Data Transfer)\sElement\s(?<SlotId>\d+)(?<Extended>\sIMPORT\/EXPORT)?:(?<Status>Empty|Full)(\s\(Storage\sElement\s(?<OriginalSlotId>\d+)\sLoaded\))?\s?(:VolumeTag\s?=\s?(?<VolumeTag>[A-Z0-9]+))?")]
    private static partial Regex elementRegex();

    /// <summary>
    /// Runs an external command and collects its output. When <paramref name="timeout"/> elapses the
    /// process tree is killed. A non-zero exit code throws unless <paramref name="ignoreExitCode"/> is set.
    /// </summary>
    private static async Task<CommandOutput> executeCommand(string command, string arguments, CancellationToken cancellationToken, TimeSpan? timeout = null, bool ignoreExitCode = false)
    {
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = command,
                Arguments = arguments,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            },
            EnableRaisingEvents = true
        };

        var output = new CommandOutput();
        process.Start();
        // Both streams are read before waiting, so a process that fills one pipe cannot block on
        // it.
        var stdOutTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var stdErrTask = process.StandardError.ReadToEndAsync(cancellationToken);
        var waitTask = process.WaitForExitAsync(cancellationToken);
        // With a limit, the wait ends at whichever comes first, the exit or the delay. A process
        // still running afterwards is killed below.
        if (timeout is TimeSpan limit)
            waitTask = Task.WhenAny(waitTask, Task.Delay(limit, cancellationToken));
        try { await waitTask; }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); } catch { }
            throw;
        }
        if (!process.HasExited)
        {
            // An exception from Kill is ignored, for example when the process exited between the
            // check and the kill.
            try { process.Kill(entireProcessTree: true); } catch { }
        }

        output.Output = await stdOutTask;
        output.Error = await stdErrTask;
        // A killed process gets -1, so a timeout counts as a failure unless ignoreExitCode is set.
        output.ExitCode = process.HasExited ? process.ExitCode : -1;

        if (!ignoreExitCode && output.ExitCode != 0)
        {
            // Prefers the error text and falls back to standard output when the error text is
            // blank.
            var reason = string.IsNullOrWhiteSpace(output.Error) ? output.Output : output.Error;
            throw new InvalidOperationException($"'{command} {arguments}' exited with code {output.ExitCode}: {reason.Trim()}");
        }

        return output;
    }
}
