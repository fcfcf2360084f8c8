/*
 * Gets a file's tape position from two extended attributes, a start block and a partition letter,
 * through an injectable reader. The first file whose attributes parse fixes the name pair for all
 * later calls. Until then each call tries every pair, and after ProbeAttempts fruitless calls the
 * reader stops trying for good. This state lives in the instance, so each reader keeps its own
 * choice.
 */
using static ZalreLor.Library.LtfsXattr;

namespace ZalreLor.Library;

/// <summary>
///     Reads the LTFS start block and partition of a data file from its
///     extended attributes, trying each known attribute name pair until one
///     works and then sticking with it.
/// </summary>
public sealed class LtfsStartBlockReader
{
    /// <summary>
    ///     Number of files read without a hit before the reader gives up.
    /// </summary>
    public const int ProbeAttempts = 3;

    private static readonly string[][] AttributeNameCandidates =
    [
        ["user.ltfs.startblock", "user.ltfs.partition"],
        ["ltfs.startblock", "ltfs.partition"],
    ];

    /// <summary>
    ///     Reads one extended attribute of a path; <see cref="LtfsXattr.TryGet" />
    ///     unless another reader is injected.
    /// </summary>
    private readonly Func<string, string, string?> _readAttribute;

    /// <summary>
    /// Null until some pair succeeds, and once set it is never cleared, even if later reads with it
    /// fail.
    /// </summary>
    private string[]? _names;

    /// <summary>
    /// Counts calls on which no pair worked, and stops changing once a pair is fixed.
    /// </summary>
    private int _failedProbes;

    public LtfsStartBlockReader(Func<string, string, string?>? readAttribute = null)
    {
        _readAttribute = readAttribute ?? TryGet;
    }

    /// <summary>
    ///     True once <see cref="ProbeAttempts" /> files have been tried without
    ///     any name pair yielding a position.
    /// </summary>
    public bool Unsupported => _names is null && _failedProbes >= ProbeAttempts;

    public TapePosition? TryRead(string dataFilePath)
    {
        // Pair already proven by a successful read — no further probing.
        if (_names is { } names) return Read(dataFilePath, names);
        // Proven unsupported — don't keep probing for nothing.
        if (Unsupported) return null;

        foreach (string[] pair in AttributeNameCandidates)
        {
            TapePosition? position = Read(dataFilePath, pair);
            if (position is { } p)
            {
                _names = pair;
                return p;
            }
        }

        // Only a call on which every pair failed counts here, and after three such calls later
        // calls return null without reading anything.
        _failedProbes++;
        return null;
    }

    private TapePosition? Read(string path, string[] names)
    {
        // A missing or non-numeric block attribute rejects the pair before the partition is even
        // read.
        if (!ulong.TryParse(_readAttribute(path, names[0]), out ulong block)) return null;
        string? partition = _readAttribute(path, names[1]);
        // Only a single ASCII letter is accepted as a partition.
        if (string.IsNullOrEmpty(partition) || partition.Trim().Length != 1 ||
            !char.IsAsciiLetter(partition.Trim()[0])) return null;

        // The value is trimmed and lowercased, so ' A ' becomes 'a'.
        return new TapePosition(char.ToLowerInvariant(partition.Trim()[0]), block);
    }
}
