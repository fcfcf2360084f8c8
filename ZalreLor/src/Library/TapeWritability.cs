namespace ZalreLor.Library;

/// <summary>
///     Whether a mounted LTFS tape permits writes, its available and total
///     capacity, and the reason for that state.
/// </summary>
public sealed record TapeWritability(
    bool IsWritable,
    ulong AvailableBytes,
    ulong TotalBytes,
    string Reason
);
