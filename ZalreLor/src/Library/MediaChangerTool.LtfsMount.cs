/*
 * Mounts a loaded cartridge with ltfs under a folder named by its barcode, and uses /proc/mounts
 * both to confirm the mount and, for other callers, to tell whether a device's volume is mounted.
 */
namespace ZalreLor.Library;

public partial class MediaChangerTool
{
    /// <summary>
    /// Whether an LTFS volume of <paramref name="changerPath"/> is listed in /proc/mounts.
    /// </summary>
    private static async Task<bool> isMountedAsync(string changerPath, CancellationToken cancellationToken = default)
    {
        var mounts = await File.ReadAllLinesAsync("/proc/mounts", cancellationToken);
        // An ltfs volume is listed with source ltfs:<device>. The trailing space stops /dev/nst1
        // from also matching /dev/nst10.
        return mounts.Any(m => m.StartsWith("ltfs:" + changerPath + " "));
    }

    /// <summary>
    /// Mounts a tape cartridge using LTFS to a FUSE driver mount point.
    /// </summary>
    /// <param name="drive">The target tape drive.</param>
    /// <param name="librarySlot">The slot the tape was loaded from; its label names the mount directory.</param>
    /// <param name="cancellationToken">Token to cancel the operation.</param>
    /// <param name="readOnly">Whether to mount the volume read-only.</param>
    /// <exception cref="InvalidOperationException">Thrown if drive is empty, changer path is not found, or mount fails.</exception>
    private async Task<string> mountAsync(DriveSlot drive, LibrarySlot librarySlot, CancellationToken cancellationToken = default, bool readOnly = false)
    {
        if (drive.IsEmpty)
        {
            throw new InvalidOperationException("Drive is empty");
        }

        if (!_changerMapping.TryGetValue(drive.Id, out var changerPath) || string.IsNullOrEmpty(changerPath))
        {
            throw new InvalidOperationException("Changer path not found");
        }

        var tapeDirectory = _cacheDirectory.CreateSubdirectory(librarySlot.Label);

        Log.Debug("Mounting tape {Label} to {Directory}", librarySlot.Label, tapeDirectory.FullName);

        // devname selects the drive, and ltfsMountOptions adds ro and sync_type. A non-zero ltfs
        // exit throws from executeCommand before the check below.
        await executeCommand("ltfs", $"-o devname={changerPath}{ltfsMountOptions(readOnly)} {tapeDirectory.FullName}", cancellationToken);

        Log.Debug("Verifying mount of {Directory}", tapeDirectory.FullName);

        // Verify mount
        if (!await isMountedAsync(changerPath, cancellationToken))
        {
            throw new InvalidOperationException("Unable to mount tape");
        }

        return tapeDirectory.FullName;
    }
}
