/*
 * A value type for a file's place on tape that can be compared, sorted and printed as partition
 * and block.
 */
namespace ZalreLor.Library;

/// <summary>
///     Where a file sits on a mounted tape: its partition letter and start
///     block. Positions order by partition first, then by block.
/// </summary>
public readonly record struct TapePosition(
    char Partition,
    ulong Block
) : IComparable<TapePosition>
{
    public int CompareTo(TapePosition other)
    {
        // Partitions compare by char code, so every uppercase letter sorts before every lowercase
        // one, and the block breaks ties; for example, a:900 sorts before b:5.
        int p = Partition.CompareTo(other.Partition);
        return p != 0 ? p : Block.CompareTo(other.Block);
    }

    public static bool operator <(TapePosition left, TapePosition right) => left.CompareTo(right) < 0;
    public static bool operator >(TapePosition left, TapePosition right) => left.CompareTo(right) > 0;
    public static bool operator <=(TapePosition left, TapePosition right) => left.CompareTo(right) <= 0;
    public static bool operator >=(TapePosition left, TapePosition right) => left.CompareTo(right) >= 0;

    public override string ToString()
    {
        // Prints as, for example, 'a:1234'.
        return $"{Partition}:{Block}";
    }
}
