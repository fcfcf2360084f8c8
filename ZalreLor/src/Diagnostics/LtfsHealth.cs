/*
 * Turns the string attribute values of a mounted LTFS volume into an LtfsMediaHealth assessment.
 * Evaluate looks up each attribute by name and parses it with ParseNumber. It splits the TapeAlert
 * bitmask into flag numbers with FlagsOf and names them with DescribeFlag. It then rates each set
 * flag and each nonzero error counter, adding one problem message per finding. The class holds
 * only constant tables, so calls share no mutable state and need no particular order.
 */
using System.Globalization;

namespace ZalreLor.Diagnostics;

/// <summary>
/// Health of a mounted LTFS volume, derived from the TapeAlert bitmask and the permanent
/// error counters published as volume attributes.
/// </summary>
public sealed record LtfsMediaHealth(
    /// <summary>Tape label.</summary>
    string Label,
    DateTime CheckedUtc,
    /// <summary>True when at least one health attribute carries a value.</summary>
    bool AttributesAvailable,
    /// <summary>Verbatim ltfs.mediaStorageAlert value.</summary>
    string? StorageAlertRaw,
    /// <summary>Parsed ltfs.mediaStorageAlert (null when absent or unparseable).</summary>
    ulong? StorageAlert,
    /// <summary>1-based TapeAlert flag numbers set in <see cref="StorageAlert"/> bits 0-63
    /// (bit n-1 corresponds to flag n).</summary>
    IReadOnlyList<int> StorageAlertFlags,
    /// <summary>ltfs.mediaPermanentReadErrors -- cartridge lifetime.</summary>
    long? PermanentReadErrors,
    /// <summary>ltfs.mediaPermanentWriteErrors -- cartridge lifetime.</summary>
    long? PermanentWriteErrors,
    /// <summary>ltfs.mediaPreviousPermanentReadErrors -- previous mount only.</summary>
    long? PreviousPermanentReadErrors,
    /// <summary>ltfs.mediaPreviousPermanentWriteErrors -- previous mount only.</summary>
    long? PreviousPermanentWriteErrors,
    /// <summary>Human-readable reasons behind <see cref="Severity"/>; empty when healthy.</summary>
    IReadOnlyList<string> Problems,
    EHealthSeverity Severity);

/// <summary>
/// Names and decoding of the health attribute values of an LTFS volume.
/// </summary>
public static class LtfsHealthAttributes
{
    /// <summary>TapeAlert bitmask: bit n-1 corresponds to standard flag n.</summary>
    public const string StorageAlert = "ltfs.mediaStorageAlert";
    /// <summary>
    /// Error counter attribute names; Evaluate parses their values with ParseNumber and clamps them
    /// to the long range.
    /// </summary>
    public const string PermanentReadErrors = "ltfs.mediaPermanentReadErrors";
    public const string PermanentWriteErrors = "ltfs.mediaPermanentWriteErrors";
    public const string PreviousPermanentReadErrors = "ltfs.mediaPreviousPermanentReadErrors";
    public const string PreviousPermanentWriteErrors = "ltfs.mediaPreviousPermanentWriteErrors";

    /// <summary>All health attribute names.</summary>
    public static readonly IReadOnlyList<string> All =
    [
        StorageAlert,
        PermanentReadErrors,
        PermanentWriteErrors,
        PreviousPermanentReadErrors,
        PreviousPermanentWriteErrors
    ];

    /// <summary>
    /// Standard TapeAlert flag numbers rated <see cref="EHealthSeverity.Critical"/>.
    /// The remaining flags are warnings.
    /// </summary>
    private static readonly HashSet<int> CriticalFlags =
    [
        4,  // Media
        5,  // Read failure
        6,  // Write failure
        13, // Recoverable mechanical cartridge failure
        14, // Unrecoverable mechanical cartridge failure
        16, // Forced eject
        20, // Clean now
        22, // Expired cleaning media
        23, // Invalid cleaning tape
        30, // Hardware A
        31, // Hardware B
        33, // Eject media
        38, // Predictive failure
        52, // Tape system area write failure
        53, // Tape system area read failure
        54, // No start of data
        55, // Loading failure
        56, // Unrecoverable unload failure
        57  // Automation interface failure
    ];

    /// <summary>Standard TapeAlert flag names.</summary>
    private static readonly Dictionary<int, string> FlagNames = new()
    {
        [1] = "Read warning",
        [2] = "Write warning",
        [3] = "Hard error",
        [4] = "Media",
        [5] = "Read failure",
        [6] = "Write failure",
        [7] = "Media life",
        [8] = "Not data grade",
        [9] = "Write protect",
        [10] = "No removal",
        [11] = "Cleaning media",
        [12] = "Unsupported format",
        [13] = "Recoverable mechanical cartridge failure",
        [14] = "Unrecoverable mechanical cartridge failure",
        [15] = "Memory chip in cartridge failure",
        [16] = "Forced eject",
        [17] = "Read only format",
        [18] = "Tape directory corrupted on load",
        [19] = "Nearing media life",
        [20] = "Clean now",
        [21] = "Clean periodic",
        [22] = "Expired cleaning media",
        [23] = "Invalid cleaning tape",
        [30] = "Hardware A",
        [31] = "Hardware B",
        [32] = "Interface",
        [33] = "Eject media",
        [34] = "Microcode update fail",
        [35] = "Drive humidity",
        [36] = "Drive temperature",
        [37] = "Drive voltage",
        [38] = "Predictive failure",
        [39] = "Diagnostics required",
        [49] = "Diminished native capacity",
        [50] = "Lost statistics",
        [51] = "Tape directory invalid at unload",
        [52] = "Tape system area write failure",
        [53] = "Tape system area read failure",
        [54] = "No start of data",
        [55] = "Loading failure",
        [56] = "Unrecoverable unload failure",
        [57] = "Automation interface failure",
        [58] = "Microcode failure",
        [59] = "WORM medium integrity check failed",
        [60] = "WORM medium overwrite attempted"
    };

    /// <summary>Human-readable name of a standard TapeAlert flag.</summary>
    public static string DescribeFlag(int flag) =>
        FlagNames.TryGetValue(flag, out var name)
            ? $"{flag} ({name})"
            : flag.ToString(CultureInfo.InvariantCulture);

    /// <summary>Parses a health attribute value: plain decimal or 0x-prefixed hex, with
    /// surrounding whitespace and trailing NULs ignored. Returns null for absent or
    /// unparseable values.</summary>
    public static ulong? ParseNumber(string? value)
    {
        // Null, empty or whitespace-only input yields null rather than zero, so an absent
        // attribute stays distinct from a reported count of 0.
        if (string.IsNullOrWhiteSpace(value))
            return null;
        // Trims whitespace, then trailing NULs, then whitespace again, so padding that sits before
        // the NULs is also removed and "0x18" followed by a NUL reduces to "0x18".
        var text = value.Trim().TrimEnd('\0').Trim();
        // The prefix check ignores case, so 0X18 works too; the digits after it parse as hex,
        // giving 24 for 0x18, while a bare 0x or a value beyond 64 bits returns null.
        if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            return ulong.TryParse(text[2..], NumberStyles.AllowHexSpecifier,
                CultureInfo.InvariantCulture, out var hexValue)
                ? hexValue
                : null;
        // NumberStyles.None accepts only decimal digits, so values such as -1 or 1,000 return
        // null, as does anything above ulong.MaxValue.
        return ulong.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var decimalValue)
            ? decimalValue
            : null;
    }

    /// <summary>The 1-based flag numbers set in the low 64 bits of a TapeAlert bitmask
    /// (bit n-1 is standard flag n).</summary>
    public static IReadOnlyList<int> FlagsOf(ulong value)
    {
        var flags = new List<int>();
        // Scans the bit positions from lowest to highest, so flags come out ascending: 0x18 has
        // bits 3 and 4 set and gives [4, 5], and 0 gives an empty list.
        for (var bit = 0; bit < 64; bit++)
            if ((value & (1UL << bit)) != 0)
                flags.Add(bit + 1);
        return flags;
    }

    /// <summary>Combines the raw attribute values of a mounted volume into an assessment.
    /// Any critical TapeAlert flag -> Critical; warning flags, permanent errors or an
    /// unparseable TapeAlert value -> Warning; no attribute values at all -> Unknown.</summary>
    public static LtfsMediaHealth Evaluate(
        string label,
        IReadOnlyDictionary<string, string> values,
        DateTime checkedUtc)
    {
        string? Value(string name) => values.TryGetValue(name, out var value) ? value : null;

        var raw = Value(StorageAlert);
        // parsedAlert is null both when the attribute is missing and when it is present but
        // unparseable; keeping raw lets the check further down tell these apart.
        var parsedAlert = ParseNumber(raw);
        var flags = parsedAlert is { } alertValue ? FlagsOf(alertValue) : Array.Empty<int>();

        // Counters reuse ParseNumber and cap anything above long.MaxValue at long.MaxValue before
        // the cast, so the conversion cannot wrap to a negative count.
        long? Counter(string name)
        {
            var number = ParseNumber(Value(name));
            return number is { } value ? (long)Math.Min(value, long.MaxValue) : null;
        }

        var read = Counter(PermanentReadErrors);
        var write = Counter(PermanentWriteErrors);
        var previousRead = Counter(PreviousPermanentReadErrors);
        var previousWrite = Counter(PreviousPermanentWriteErrors);

        // Any entry in values with a non-blank value counts, whatever its name; an empty
        // dictionary gives false.
        var attributesAvailable = values.Values.Any(v => !string.IsNullOrWhiteSpace(v));

        var problems = new List<string>();
        // Unknown when no value is present, otherwise Ok until Raise lowers it.
        var severity = attributesAvailable ? EHealthSeverity.Ok : EHealthSeverity.Unknown;
        // Raise records every finding but replaces severity only with a level that compares lower,
        // so the final rating follows the declared order of EHealthSeverity, not the order of the
        // calls.
        void Raise(EHealthSeverity level, string problem)
        {
            problems.Add(problem);
            if (level < severity)
                severity = level;
        }

        // Each set flag adds one problem. Flags in CriticalFlags are raised as Critical, and all
        // others, including numbers with no entry in FlagNames, are raised as Warning.
        foreach (var flag in flags)
            Raise(CriticalFlags.Contains(flag) ? EHealthSeverity.Critical : EHealthSeverity.Warning,
                "TapeAlert flag " + DescribeFlag(flag));
        // is > 0 is false for null, so a missing or zero counter adds no problem.
        if (read is > 0)
            Raise(EHealthSeverity.Warning, $"{read} permanent read errors (cartridge lifetime)");
        if (write is > 0)
            Raise(EHealthSeverity.Warning, $"{write} permanent write errors (cartridge lifetime)");
        if (previousRead is > 0)
            Raise(EHealthSeverity.Warning, $"{previousRead} permanent read errors in the previous mount");
        if (previousWrite is > 0)
            Raise(EHealthSeverity.Warning, $"{previousWrite} permanent write errors in the previous mount");
        // A present but blank or malformed TapeAlert value is reported because it produced no
        // flags to rate; a missing attribute is not.
        if (raw is not null && parsedAlert is null)
            Raise(EHealthSeverity.Warning, $"unparseable {StorageAlert} value '{raw}'");

        // Problems keeps the order in which findings were raised: flags ascending, then lifetime
        // counters, then previous-mount counters, then the parse warning.
        return new LtfsMediaHealth(
            Label: label,
            CheckedUtc: checkedUtc,
            AttributesAvailable: attributesAvailable,
            StorageAlertRaw: raw,
            StorageAlert: parsedAlert,
            StorageAlertFlags: flags,
            PermanentReadErrors: read,
            PermanentWriteErrors: write,
            PreviousPermanentReadErrors: previousRead,
            PreviousPermanentWriteErrors: previousWrite,
            Problems: problems,
            Severity: severity);
    }
}
