/*
 * Outcome of one tape task, including a read-only tape failure flag.
 */
namespace ZalreLor;

public class ReadWriteTaskResult
{
    public bool Success { get; set; }
    public string Path { get; set; } = string.Empty;
    public uint TapeId { get; set; }
    public bool IsReadOnlyTapeFailure { get; set; }
}
