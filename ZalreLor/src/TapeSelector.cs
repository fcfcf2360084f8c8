/*
 * Chooses the tape a new file is written to: an online, writable, non-draining tape with room for
 * the reserved bytes, preferring the one already in the drive, then the one with most free space.
 */
namespace ZalreLor;

public static class TapeSelector
{
    public static TapeInventoryInfo? SelectWriteTarget(IEnumerable<TapeInventoryInfo> tapes, TapeInventoryInfo? loadedInDrive, ulong reservedBytes)
    {
        static bool fits(TapeInventoryInfo t, ulong need) =>
            !t.IsReadOnly && !t.IsDraining && !t.IsOffline && t.FreeSpace >= need;

        if (loadedInDrive is not null && fits(loadedInDrive, reservedBytes))
            return loadedInDrive;

        return tapes.Where(t => fits(t, reservedBytes))
            .OrderByDescending(t => t.FreeSpace)
            .ThenBy(t => t.Id)
            .FirstOrDefault();
    }
}
