using System.Text;
using System.Text.RegularExpressions;

namespace S3BucketClient.Modules.Sync.Domain.Services;

/// <summary>
/// Pure gitignore-subset glob matcher. It stays dependency-free so it can ride
/// next to the rest of the sync core.
/// </summary>
/// <remarks>
/// <para>
/// <b>Semantics (gitignore subset).</b> A pattern without a <c>/</c> matches a
/// basename at any depth ("*.tmp" hits text/notes.tmp). A pattern with a slash is
/// anchored to the sync root ("/build/output.log"). Trailing <c>/</c> restricts
/// to directories. <c>*</c> stops at a slash, <c>**</c> crosses them. A leading
/// <c>!</c> un-excludes.
/// </para>
/// <para>
/// <b>Why the relative path uses <c>/</c> on every OS.</b> It is the remote key
/// segment the user sees, so patterns are written the same way on every client.
/// </para>
/// </remarks>
public sealed class ExclusionMatcher
{
    /// <summary>A matcher that excludes nothing — the sane default.</summary>
    public static ExclusionMatcher None { get; } = new(System.Array.Empty<string>(), caseSensitive: true);

    private readonly List<Rule> _rules = [];

    /// <param name="patterns">One per line, gitignore-subset semantics.</param>
    /// <param name="caseSensitive">Windows is case-insensitive; Linux clients must not be.</param>
    public ExclusionMatcher(IEnumerable<string> patterns, bool caseSensitive)
    {
        foreach (var line in patterns)
        {
            var rule = TryCompile(line, caseSensitive);
            if (rule is not null) _rules.Add(rule);
        }
    }

    public bool IsEmpty => _rules.Count == 0;

    /// <summary>
    /// Last matching rule wins (gitignore). <paramref name="relativePath"/> is
    /// relative to the sync LocalPath, separated by '/', without a leading slash.
    /// Matching is path-based only.
    /// </summary>
    public bool IsExcluded(string relativePath, bool isDirectory)
    {
        var excluded = false;
        foreach (var rule in _rules)
        {
            if (rule.DirectoriesOnly && !isDirectory) continue;
            // Every rule is checked, and each match overwrites the result, so a later "!keep.tmp"
            // clears an earlier "*.tmp". A directories-only rule never matches a file path, and
            // the regex ends at the name, so files below an excluded directory are not matched
            // here.
            if (rule.Pattern.IsMatch(relativePath)) excluded = !rule.Negated;
        }
        return excluded;
    }

    private static Rule? TryCompile(string line, bool caseSensitive)
    {
        var trimmed = line.Trim();
        // Blank lines and '#' comment lines compile to no rule.
        if (trimmed.Length == 0 || trimmed[0] == '#') return null;

        var negated = false;
        if (trimmed[0] == '!')
        {
            negated = true;
            trimmed = trimmed[1..];
        }
        else if (trimmed.StartsWith("\\!", StringComparison.Ordinal) ||
                 trimmed.StartsWith("\\#", StringComparison.Ordinal))
        {
            // escaped leading '!' or '#' is a literal
            trimmed = trimmed[1..];
        }

        var dirsOnly = false;
        if (trimmed.EndsWith('/'))
        {
            dirsOnly = true;
            // All trailing slashes go, so "build//" behaves like "build/".
            trimmed = trimmed.TrimEnd('/');
        }

        // a separator anywhere in the pattern means it is anchored to the root
        if (trimmed.Length == 0) return null;
        var anchored = trimmed[0] == '/' || trimmed.Contains('/');
        trimmed = trimmed.TrimStart('/');

        // The unanchored prefix lets "*.tmp" match "text/notes.tmp" at any depth, and '$' forces
        // the match to end at the last segment.
        var regex = new StringBuilder(anchored ? "^" : "(?:^|/)");
        AppendGlob(regex, trimmed);
        regex.Append('$');

        try
        {
            // CultureInvariant keeps IgnoreCase from depending on the current culture's casing
            // rules.
            var options = RegexOptions.CultureInvariant
                        | (caseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase);
            return new Rule(new Regex(regex.ToString(), options), negated, dirsOnly);
        }
        catch (ArgumentException)
        {
            return null; // malformed pattern — ignore it rather than breaking the scan
        }
    }

    private static void AppendGlob(StringBuilder regex, string glob)
    {
        for (var i = 0; i < glob.Length; i++)
        {
            var c = glob[i];
            switch (c)
            {
                case '*':
                    if (i + 1 < glob.Length && glob[i + 1] == '*')
                    {
                        var atSegmentStart = i == 0 || glob[i - 1] == '/';
                        var after = i + 2;
                        if (atSegmentStart && after < glob.Length && glob[after] == '/')
                        {
                            regex.Append("(?:.*/)?"); // **/ matches zero or more segments
                            i = after; // consume the '/'
                        }
                        else if (atSegmentStart && after >= glob.Length)
                        {
                            regex.Append(".*");
                            i = after - 1;
                        }
                        else
                        {
                            // A "**" that is not a whole segment, as in "a**b", acts like a single
                            // '*'.
                            regex.Append("[^/]*");
                            i++; // consume the second '*' too
                        }
                    }
                    else
                    {
                        regex.Append("[^/]*");
                    }
                    break;

                case '?':
                    regex.Append("[^/]");
                    break;

                case '[':
                {
                    // character class — pass through to the next ']' instead of
                    // escaping it, so "[0-9]" keeps working
                    var close = glob.IndexOf(']', Math.Min(i + 2, glob.Length));
                    // The search for ']' starts two past '[', so a ']' right after '[' is a
                    // member, as in "[]a]". With no closing ']' the '[' is literal.
                    if (close > i + 1)
                    {
                        var inner = glob[(i + 1)..close];
                        // Glob negation "[!0-9]" becomes regex "[^0-9]".
                        if (inner.StartsWith('!')) inner = "^" + inner[1..];
                        // Backslashes are doubled so they stay literal inside the class.
                        regex.Append('[').Append(inner.Replace("\\", "\\\\")).Append(']');
                        i = close;
                    }
                    else
                    {
                        regex.Append("\\[");
                    }
                    break;
                }

                case '\\':
                    if (i + 1 < glob.Length)
                    {
                        // The escaped character is literal, so "\*" matches only a name containing
                        // '*'.
                        regex.Append(Regex.Escape(glob[i + 1].ToString()));
                        i++;
                    }
                    else
                    {
                        // A lone trailing backslash is kept as a literal backslash.
                        regex.Append(Regex.Escape(c.ToString()));
                    }
                    break;

                default:
                    regex.Append(Regex.Escape(c.ToString()));
                    break;
            }
        }
    }

    private sealed record Rule(Regex Pattern, bool Negated, bool DirectoriesOnly);
}
