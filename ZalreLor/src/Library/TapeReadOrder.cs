/*
 * Puts a batch of tape file paths in write order. For each path it builds a key from the attribute
 * start block and partition, a file-name timestamp and the original index, then sorts by whichever
 * signals are present. The attribute name pair is chosen afresh on each call by probing the first
 * few paths, unlike LtfsStartBlockReader, which keeps its choice across calls. The result pairs
 * the ordered list with the method that decided it.
 */
using System.Globalization;

namespace ZalreLor.Library;

/// <summary>
/// Orders a set of LTFS data-file paths into the sequence they were written to
/// tape.
///
/// <para>Three sources, tried strongest first:</para>
///
/// <list type="number">
/// <item>start block and partition from the files' extended attributes;</item>
/// <item>a 13-digit Unix-milliseconds timestamp in the file name;</item>
/// <item>the given order, unchanged.</item>
/// </list>
/// </summary>
public static class TapeReadOrder
{
    /// <summary>
    /// Attribute name pairs (start block, partition) tried in turn.
    /// </summary>
    private static readonly string[][] AttributeNameCandidates =
    [
        ["user.ltfs.startblock", "user.ltfs.partition"],
        ["ltfs.startblock", "ltfs.partition"],
    ];

    /// <summary>
    /// Number of paths probed for a readable attribute name pair.
    /// </summary>
    private const int ProbeAttempts = 3;

    // The timestamp is 13 digits of Unix milliseconds at a fixed offset in the
    // basename, accepted only within a plausible range.
    private const int TimestampOffset = 5;
    private const int TimestampLength = 13;
    private const long MinPlausibleMs = 1_500_000_000_000L; // 2017-07
    private const long MaxPlausibleMs = 4_102_444_800_000L; // 2100-01

    /// <summary>
    /// Returns the paths in write order and the method that decided it. Without
    /// any usable signal the paths come back as given.
    /// </summary>
    /// <param name="readAttribute">xattr reader (<see cref="LtfsXattr.TryGet" />
    /// in production; injectable for tests).</param>
    public static (IReadOnlyList<string> Ordered, ETapeReadOrderMethod Method) Order(
        IReadOnlyList<string> paths, Func<string, string, string?> readAttribute)
    {
        // Zero or one path needs no sorting and comes back as given, without any attribute being
        // read.
        if (paths.Count < 2) return (paths, paths.Count == 0 ? ETapeReadOrderMethod.Directory : ETapeReadOrderMethod.StartBlock);

        // Null here means no attribute is read for any path, so the order falls back to timestamps
        // or to the given order.
        string[]? attrNames = detectAttributeNames(paths, readAttribute);
        var signals = paths.Select((path, index) =>
        {
            ulong? block = null;
            char partition = 'b'; // collates after 'a' with no extra rule
            if (attrNames is { } names && ulong.TryParse(readAttribute(path, names[0]), out ulong v))
            {
                block = v;
                string? p = readAttribute(path, names[1]);
                // Only the first character of the partition is used, as given, and an empty or
                // missing partition leaves 'b'.
                if (!string.IsNullOrEmpty(p)) partition = p[0];
            }

            // Index keeps the input position, so ties fall back to the given order.
            return new Keyed(path, partition, block, TryParseTimestamp(Path.GetFileNameWithoutExtension(path)), index);
        }).ToList();

        int withBlock = signals.Count(k => k.Block is not null);
        int withTimestamp = signals.Count(k => k.Timestamp is not null);

        IEnumerable<Keyed> keyed;
        ETapeReadOrderMethod method;
        // With every block present the sort is by partition, then block; for example,
        // (b,10),(a,50),(a,7) becomes (a,7),(a,50),(b,10).
        if (withBlock == signals.Count)
        {
            method = ETapeReadOrderMethod.StartBlock;
            keyed = signals.OrderBy(k => k.Partition).ThenBy(k => k.Block);
        }
        else if (withBlock > 0)
        {
            // Partial signal: files with a start block first, the rest after
            // them by timestamp.
            method = ETapeReadOrderMethod.StartBlockAndTimestamp;
            // For example, one file with block 7 and two without, with timestamps T2 > T1, gives
            // the block-7 file, then T1, then T2. A file with neither signal goes last through
            // long.MaxValue.
            keyed = signals.Where(k => k.Block is not null)
                .OrderBy(k => k.Partition).ThenBy(k => k.Block)
                .Concat(signals.Where(k => k.Block is null)
                    .OrderBy(k => k.Timestamp ?? long.MaxValue).ThenBy(k => k.Index));
        }
        else if (withTimestamp > 0)
        {
            method = ETapeReadOrderMethod.Timestamp;
            // Files without a timestamp sort to the end and keep their original order among
            // themselves.
            keyed = signals.OrderBy(k => k.Timestamp ?? long.MaxValue).ThenBy(k => k.Index);
        }
        else
        {
            // The caller's own list instance is returned here.
            return (paths, ETapeReadOrderMethod.Directory);
        }

        // ToList materialises the lazy sort, so the caller gets a fixed list.
        return (keyed.Select(k => k.Path).ToList(), method);
    }

    /// <summary>
    /// The first attribute name pair that yields a start block on one of the
    /// first <c>ProbeAttempts</c> paths, or null when none does.
    /// </summary>
    private static string[]? detectAttributeNames(IReadOnlyList<string> paths, Func<string, string, string?> readAttribute)
    {
        // Every pair is tried on the first path before moving to the second. Only the start block
        // is tested, so a pair can be chosen even when its partition attribute is absent.
        foreach (string path in paths.Take(ProbeAttempts))
        foreach (string[] pair in AttributeNameCandidates)
            if (ulong.TryParse(readAttribute(path, pair[0]), out _)) return pair;

        return null;
    }

    /// <summary>
    /// The 13-digit timestamp at the fixed offset of the basename, or null when
    /// it isn't all digits or lies outside the plausible range.
    /// </summary>
    public static long? TryParseTimestamp(string basename)
    {
        // A basename shorter than 18 characters cannot hold the digits at that offset.
        if (basename.Length < TimestampOffset + TimestampLength) return null;

        ReadOnlySpan<char> digits = basename.AsSpan(TimestampOffset, TimestampLength);
        // Checked by hand so that signs, spaces or non-ASCII digits never reach long.Parse, which
        // would throw on them under NumberStyles.None.
        foreach (char c in digits)
            if (c is < '0' or > '9') return null;

        long v = long.Parse(digits, NumberStyles.None);
        // For example, 'xxxxx1600000000000' yields 1600000000000, which lies inside the range and
        // is returned.
        return v is < MinPlausibleMs or > MaxPlausibleMs ? null : v;
    }

    /// <summary>
    /// The sort key for one path, where Block and Timestamp are null when that signal is missing.
    /// </summary>
    private readonly record struct Keyed(string Path, char Partition, ulong? Block, long? Timestamp, int Index);
}
