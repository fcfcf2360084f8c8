/*
 * One part of a multi-part file: its logical part path, its offset and length in the whole file
 * and the tape it was written to. A multi-part descriptor's content is a JSON array of these.
 */
namespace ZalreLor;

public class PartInfo
{
    public string Path { get; set; } = string.Empty;
    public long Offset { get; set; }
    public long Length { get; set; }
    public uint TapeId { get; set; }
}
