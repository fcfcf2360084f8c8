/*
 * Contract for driving a tape library's mover. Reset and slot listing return the current ISlot
 * list, and loads and formats return a string result for the drive. Two default interface members
 * give controllers a read-only scan load and a mount release, which they may override.
 */
namespace ZalreLor.Library
{
    public interface ITapeLibraryController
    {
        Task<List<ISlot>> ResetAsync(CancellationToken cancellationToken = default);

        Task UnloadDriveAsync(DriveSlot drive, CancellationToken cancellationToken);

        Task<string> LoadDriveAsync(DriveSlot drive, LibrarySlot slot, CancellationToken cancellationToken);

        Task<List<ISlot>> GetSlotsAsync(CancellationToken cancellationToken);

        Task<string> FormatAsync(DriveSlot drive, LibrarySlot slot, CancellationToken cancellationToken);

        /// <summary>
        /// like LoadDriveAsync, but meant to flip the mover to readOnly BEFORE the cartridge
        /// lands. Default implementation: a plain load — a wheel without read-only support
        /// just loads, and the mount is reported as not switched to read-only
        /// </summary>
        async Task<ScanMount> LoadDriveForScanAsync(DriveSlot drive, LibrarySlot slot, bool readOnly, CancellationToken cancellationToken)
        {
            // Ignores readOnly. As default interface members, this method and ReleaseMountsAsync
            // can only be called through an ITapeLibraryController reference, not through the
            // implementing class type.
            string tapePath = await LoadDriveAsync(drive, slot, cancellationToken);
            return new ScanMount(tapePath, false, null);
        }

        /// <summary>
        /// drops held drive mounts after a read-only verification scan.
        /// Default: no-op — a controller that keeps mounts held across calls
        /// overrides this
        /// </summary>
        Task ReleaseMountsAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
