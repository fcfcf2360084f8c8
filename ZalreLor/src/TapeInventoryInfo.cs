/*
 * One tape known to the filesystem for this session: the id the scan gave it, its library slot,
 * capacity, state flags and where it is mounted while it sits in a drive.
 */
using ZalreLor.Library;

namespace ZalreLor;

public class TapeInventoryInfo
{
    public TapeInventoryInfo(uint id, LibrarySlot slot)
    {
        Id = id;
        Slot = slot;
    }

    public uint Id { get; }
    public LibrarySlot Slot { get; }
    public ulong FreeSpace { get; set; }
    public ulong TotalSpace { get; set; }
    public bool IsReadOnly { get; set; }
    public bool IsOffline { get; set; }
    public bool IsDraining { get; set; }
    public bool IsLoaded { get; set; }
    public string? MountingPoint { get; set; }
}
