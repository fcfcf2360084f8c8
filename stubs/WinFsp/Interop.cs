// Stand-in for WinFsp's .NET binding (Windows-only, not served here): the structs a file system
// fills for WinFsp.
namespace Fsp.Interop;

public struct FileInfo
{
    public uint FileAttributes;
    public uint ReparseTag;
    public ulong AllocationSize;
    public ulong FileSize;
    public ulong CreationTime;
    public ulong LastAccessTime;
    public ulong LastWriteTime;
    public ulong ChangeTime;
    public ulong IndexNumber;
    public uint HardLinks;
    public uint EaSize;
}

public struct VolumeInfo
{
    /// <summary>The longest label WinFsp keeps, in UTF-16 characters.</summary>
    private const int MaxLabelLength = 32;

    public ulong TotalSize;
    public ulong FreeSize;
    public ushort VolumeLabelLength;
    private string? _volumeLabel;

    public readonly string VolumeLabel => _volumeLabel ?? string.Empty;

    /// <summary>Stores the label, cut to 32 characters; returns the length kept.</summary>
    public int SetVolumeLabel(string volumeLabel)
    {
        _volumeLabel = volumeLabel.Length > MaxLabelLength ? volumeLabel[..MaxLabelLength] : volumeLabel;
        VolumeLabelLength = (ushort)(_volumeLabel.Length * sizeof(char));
        return _volumeLabel.Length;
    }
}
