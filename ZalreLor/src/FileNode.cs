/*
 * A fixed-layout record of one file's size, times, identity, link count and tape, packed without
 * padding so that its field order defines its byte layout.
 */
using System.Runtime.InteropServices;

namespace ZalreLor;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct FileNode
{
    public long Size;
    public long ModifiedTicks;
    public bool IsDir;
    public bool IsDeleted;
    public long ModificationTime;
    public long AccessTime;
    public long ChangeTime;
    public ulong NodeId;
    public uint LinkCount;
    public uint TapeId;
    public bool IsPartialFileDescriptor;
}
