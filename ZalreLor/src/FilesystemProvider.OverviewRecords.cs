/*
 * Declares immutable positional records nested in the partial FilesystemProvider class; they carry
 * data only and hold no logic. TapeOverview, PerformanceSnapshot and TapeSpaceInfo are public and
 * can be used outside the class, while PrefetchFile and LiveTapeFile stay private to it. Being
 * records, each gets value equality, so two instances whose fields all match compare equal.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Text.Json;
using Tmds.Fuse;
using Tmds.Linux;

namespace ZalreLor;

public partial class FilesystemProvider : IFilesystemProvider, IFuseFileSystem, IDisposable
{

    #region Performance snapshot record
    /// <summary>
    /// All fields are set at construction and cannot change later, so a snapshot keeps the values
    /// it was built with.
    /// </summary>
    public sealed record PerformanceSnapshot(
        long PartSizeBytes,
        bool ReadOnlyScan,
        string LtfsSyncType,
        long PositionedReads,
        long UnpositionedReads,
        long ReorderedReads,
        long StartBlocksCapturedOnWrite,
        long StartBlocksMissingOnWrite,
        long StartBlocksRecordedOnScan,
        long ScanMountsReadOnly,
        long ScanMountsReadWrite);
        
    #endregion
    #region PrefetchFile record
    /// <summary>
    /// Unlike LiveTapeFile, it carries no node id or descriptor.
    /// </summary>
    private sealed record PrefetchFile(
        string Path,
        uint TapeId,
        string Basename,
        long Size);
    #endregion

    #region LiveTapeFile record
    /// <summary>
    /// Record equality also compares Descriptor, using FileDescriptor's own Equals.
    /// </summary>
    private sealed record LiveTapeFile(
        string Path,
        ulong NodeId,
        uint TapeId,
        string Basename,
        FileDescriptor Descriptor,
        long Bytes);
    #endregion

    #region Tape space info record
    // Per-tape inventory + garbage numbers.  null in the garbage
    // fields means "unknown yet", distinct from a real 0.
    public sealed record TapeSpaceInfo(
        string Label,
        uint TapeId,
        bool IsReadOnly,
        bool IsDraining,
        ulong TotalBytes,
        ulong FreeBytes,
        ulong? UsedBytes,
        long LiveFiles,
        long LiveBytes,
        long? DeadBytes,
        double? DeadRatio,
        int Tombstones,
        string ReclamationStatus,
        bool Recommended,
        bool IsOffline = false,
        bool CanStart = false,
        string? Reason = null);
    #endregion
}
