/*
 * The descriptor of one file on tape: the JSON content of its "<basename>.idx" beside the data
 * file, and the value kept in the descriptor store. It carries the logical path, size, unix
 * timestamps, the multi-part flag, whether the tape confirmed it, its content hash and the
 * recorded start position on tape.
 */
using System.Text.Json.Serialization;
using ZalreLor.Library;

namespace ZalreLor;

public class FileDescriptor
{
    public string Path { get; set; } = string.Empty;
    public ulong Size { get; set; }
    public long ModificationTime { get; set; }
    public long AccessTime { get; set; }
    public long ChangeTime { get; set; }
    public bool IsPartialFileDescriptor { get; set; }
    public bool TapeVerified { get; set; }
    public string? Sha256 { get; set; }

    // Start position on tape, stored as two plain fields so it round-trips through JSON.
    public char? StartPartition { get; set; }
    public ulong? StartBlock { get; set; }

    public TapePosition? GetStartPosition() =>
        StartPartition is { } p && StartBlock is { } b ? new TapePosition(p, b) : null;

    public void SetStartPosition(TapePosition? position)
    {
        StartPartition = position?.Partition;
        StartBlock = position?.Block;
    }

    public FileDescriptor Clone() => (FileDescriptor)MemberwiseClone();
}
