using System.Globalization;
using System.Text.RegularExpressions;

namespace S3BucketClient.Modules.Browser.Application.Services;

/// <summary>
/// A filter over browser entries: a path prefix plus optional name, size and
/// date criteria. The prefix matches relative paths by prefix; size and date
/// criteria apply to files only.
/// </summary>
public sealed partial record EntryFilter(
    string Name = "",
    string Prefix = "",
    long? MinSize = null,
    long? MaxSize = null,
    DateOnly? ModifiedFrom = null,
    DateOnly? ModifiedTo = null)
{
    public static EntryFilter None { get; } = new();

    public bool IsEmpty => !HasNameCriteria && !HasFileCriteria;

    public bool HasNameCriteria => Name.Trim().Length > 0 || Prefix.Length > 0;

    /// <summary>
    /// Compiles the filter into a predicate over plain facts (relative path,
    /// name, directory flag, size, modification time) so one filter definition
    /// serves both the browse tree and the recursive search, which gathers facts
    /// from its own entries. <paramref name="prefixComparison"/> is the comparison
    /// used for prefix matching.
    /// </summary>
    public Func<EntryFacts, bool> CreatePredicate(StringComparison prefixComparison)
    {
        // The name matcher is compiled once here, not once per entry.
        var nameMatcher = CreateNameMatcher(Name);
        var prefix = Prefix;
        var from = ModifiedFrom;
        var to = ModifiedTo;
        var min = MinSize;
        var max = MaxSize;
        var fileCriteria = HasFileCriteria;

        return facts =>
        {
            // Unlike Name, the prefix is not trimmed.
            if (prefix.Length > 0 && !facts.RelativePath.StartsWith(prefix, prefixComparison))
            {
                return false;
            }

            if (!nameMatcher(facts.Name))
            {
                return false;
            }

            if (!fileCriteria)
            {
                return true;
            }

            // Size and modification date apply to files only, never to prefixes.
            if (facts.IsDirectory)
            {
                // With any size or date bound set, directories never match.
                return false;
            }

            if (min is { } minSize && facts.Size < minSize)
            {
                return false;
            }

            if (max is { } maxSize && facts.Size > maxSize)
            {
                return false;
            }

            if (from is null && to is null)
            {
                return true;
            }

            if (facts.LastModified == default)
            {
                // Without a timestamp the date criterion cannot be judged, so
                // the file is excluded.
                return false;
            }

            // Days are compared in the local time zone: a late-evening UTC timestamp can count as
            // the next day east of UTC.
            var day = DateOnly.FromDateTime(facts.LastModified.LocalDateTime);
            // Both date bounds are inclusive.
            return (from is null || day >= from) && (to is null || day <= to);
        };
    }

    /// <summary>
    /// Compiles a name filter: empty matches everything; text without wildcards
    /// matches as a case-insensitive substring; '*' and '?' match a whole name.
    /// </summary>
    public static Func<string, bool> CreateNameMatcher(string filter)
    {
        filter = filter.Trim();
        if (filter.Length == 0)
        {
            return _ => true;
        }

        if (filter.IndexOfAny(['*', '?']) < 0)
        {
            // Example: "rep" matches "Q1-Report.pdf".
            return name => name.Contains(filter, StringComparison.OrdinalIgnoreCase);
        }

        // The pattern is anchored, so "*.pdf" matches "a.pdf" but not "a.pdf.bak".
        var pattern = "^" + Regex.Escape(filter).Replace("\\*", ".*").Replace("\\?", ".") + "$";
        var regex = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return name => regex.IsMatch(name);
    }

    /// <summary>
    /// Parses a size like "1024", "10k", "1.5 MB" or "2g" into bytes; empty text
    /// is no bound. Units are binary (k = 1024) and case-insensitive.
    /// </summary>
    public static bool TryParseSize(string? text, out long? bytes)
    {
        bytes = null;
        // Inner spaces are removed, so "1.5 MB" becomes "1.5mb".
        var value = text?.Trim().Replace(" ", "", StringComparison.Ordinal).ToLowerInvariant() ?? "";
        if (value.Length == 0)
        {
            // Success with a null result means no bound.
            return true;
        }

        long multiplier = 1;
        foreach (var (suffix, factor) in SizeUnits)
        {
            if (value.EndsWith(suffix, StringComparison.Ordinal))
            {
                multiplier = factor;
                value = value[..^suffix.Length];
                break;
            }
        }

        // A comma works as the decimal point: "1,5m" is 1572864 bytes.
        value = value.Replace(',', '.');
        // Only digits and a decimal point are allowed, so signs and a bare unit such as "kb" are
        // rejected.
        if (value.Length == 0 || !decimal.TryParse(value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var number))
        {
            return false;
        }

        var result = number * multiplier;
        // Compared as decimal before the cast; "9000000t" is about 9.9e18 and is rejected.
        if (result > long.MaxValue)
        {
            return false;
        }

        // Example: "1.5k" is 1536, "0.3k" rounds 307.2 to 307, and "0.5b" rounds to 1.
        bytes = (long)Math.Round(result, MidpointRounding.AwayFromZero);
        return true;
    }

    // Longest suffix first so "kb" is not read as "b".
    private static readonly (string Suffix, long Factor)[] SizeUnits =
    [
        ("tb", 1L << 40), ("t", 1L << 40),
        ("gb", 1L << 30), ("g", 1L << 30),
        ("mb", 1L << 20), ("m", 1L << 20),
        ("kb", 1L << 10), ("k", 1L << 10),
        ("b", 1L),
    ];
}
