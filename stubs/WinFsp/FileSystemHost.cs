// Stand-in for WinFsp's .NET binding (Windows-only, not served here): the host that would load the
// WinFsp driver DLL and mount a FileSystemBase. No driver can be had here, so Version() reports the
// library as missing (DllNotFoundException) and Mount() refuses with STATUS_NOT_SUPPORTED.
namespace Fsp;

public sealed class FileSystemHost : IDisposable
{
    private const int StatusNotSupported = unchecked((int)0xC00000BB);
    private readonly FileSystemBase _fileSystem;

    public FileSystemHost(FileSystemBase fileSystem)
    {
        _fileSystem = fileSystem;
    }

    public ushort SectorSize { get; set; }
    public ushort SectorsPerAllocationUnit { get; set; }
    public ushort MaxComponentLength { get; set; }
    public uint FileInfoTimeout { get; set; }
    public bool CaseSensitiveSearch { get; set; }
    public bool CasePreservedNames { get; set; }
    public bool UnicodeOnDisk { get; set; }
    public bool PersistentAcls { get; set; }
    public ulong VolumeCreationTime { get; set; }
    public uint VolumeSerialNumber { get; set; }
    public string FileSystemName { get; set; } = string.Empty;

    /// <summary>The installed WinFsp version; throws DllNotFoundException because no WinFsp library is present.</summary>
    public static Version Version()
        => throw new DllNotFoundException("The WinFsp library (winfsp-x64.dll) is not available.");

    /// <summary>Mounts at <paramref name="mountPoint"/> (null: the next free drive letter); returns an NTSTATUS.</summary>
    public int Mount(string? mountPoint) => StatusNotSupported;

    /// <summary>The mount point in use; empty while nothing is mounted.</summary>
    public string MountPoint() => string.Empty;

    public void Unmount()
    {
    }

    public void Dispose()
    {
    }
}
