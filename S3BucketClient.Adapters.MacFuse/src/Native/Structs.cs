using System.Runtime.InteropServices;

namespace S3BucketClient.Adapters.MacFuse.Native;

/// <summary>Darwin's struct timespec.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct DarwinTimespec
{
    public long Seconds;
    public long Nanoseconds;

    public static DarwinTimespec From(DateTimeOffset time)
    {
        var ticks = time.UtcTicks - DateTimeOffset.UnixEpoch.UtcTicks;
        return new DarwinTimespec
        {
            Seconds = Math.DivRem(ticks, TimeSpan.TicksPerSecond, out var rest) - (rest < 0 ? 1 : 0),
            Nanoseconds = (rest < 0 ? rest + TimeSpan.TicksPerSecond : rest) * 100,
        };
    }
}

/// <summary>Darwin's 64-bit-inode struct stat (144 bytes).</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct DarwinStat
{
    public int Device;
    public ushort Mode;
    public ushort LinkCount;
    public ulong Inode;
    public uint Uid;
    public uint Gid;
    public int SpecialDevice;
    public DarwinTimespec AccessTime;
    public DarwinTimespec ModificationTime;
    public DarwinTimespec ChangeTime;
    public DarwinTimespec BirthTime;
    public long Size;
    public long Blocks;
    public int BlockSize;
    public uint Flags;
    public uint Generation;
    public int LSpare;
    public long QSpare0;
    public long QSpare1;
}

/// <summary>Darwin's struct statvfs: block and file counts are 32-bit there.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct DarwinStatVfs
{
    public ulong BlockSize;
    public ulong FragmentSize;
    public uint Blocks;
    public uint BlocksFree;
    public uint BlocksAvailable;
    public uint Files;
    public uint FilesFree;
    public uint FilesAvailable;
    public ulong FileSystemId;
    public ulong Flag;
    public ulong NameMax;
}

/// <summary>FUSE 2.x struct fuse_file_info: flags at 0, the file handle at 24.</summary>
[StructLayout(LayoutKind.Explicit, Size = 40)]
internal struct FuseFileInfo
{
    [FieldOffset(0)] public int Flags;
    [FieldOffset(24)] public ulong FileHandle;
}

/// <summary>FUSE 2.x struct fuse_args.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct FuseArgs
{
    public int Count;
    public nint Values;
    public int Allocated;
}
