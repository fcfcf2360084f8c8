/*
 * The inventory of one tape as the last scan saw it, stored as JSON by TapeInventoryCacheStore so
 * the next start can skip reading the tape.
 */
namespace ZalreLor.Cache;

public class CachedTapeInventory
{
    public const int CURRENT_SCHEMA_VERSION = 1;

    public string Label { get; set; } = string.Empty;
    public int SchemaVersion { get; set; }
    public long ScannedAtUnix { get; set; }
    public ulong FreeSpace { get; set; }
    public ulong TotalSpace { get; set; }
    public bool IsReadOnly { get; set; }
    public List<string> Basenames { get; set; } = [];
    public string? VolumeUuid { get; set; }
}
