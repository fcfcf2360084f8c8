namespace S3BucketClient.Modules.Sync.Domain.Services;

/// <summary>
/// Built-in exclusion sets: three one-click sets plus the job's personal
/// patterns, with NO new exclusion mechanism.
/// </summary>
/// <remarks>
/// <para>
/// <b>Why sets are expanded into patterns.</b> A built-in set must reach a job
/// exactly like a custom rule does — as patterns read by the one shared
/// ExclusionMatcher.
/// </para>
/// <para>
/// <b>Why code-defined, nothing read from disk.</b> A locked network drive cannot
/// stall a sync job.
/// </para>
/// </remarks>
public static class ExclusionSets
{
    /// <summary>What operating systems drop into visited folders.</summary>
    public const string System = "system";

    /// <summary>Office lock and temp files, so a backup never carries a document's lock as content.</summary>
    public const string Office = "office";

    /// <summary>Dependency and build folders — the ones that make a sync bandwidth-heavy.</summary>
    public const string Development = "dev";

    /// <summary>
    /// Expands the sets an include list names, in the order written, ahead of any
    /// personal patterns — so the matcher's last-rule-wins still lets a personal
    /// `!pattern` restore a path a set alone would drop. A set id nothing answers
    /// for expands to nothing, and the rest of the list still resolves.
    /// </summary>
    public static IEnumerable<string> Expand(IEnumerable<string> setIds, IEnumerable<string> customPatterns)
    {
        // A repeated id expands its set twice; with last-rule-wins the result is the same.
        foreach (var id in setIds)
        {
            // Ids are compared with ordinal ==, so "Dev" matches no set and expands to nothing.
            var set = All.FirstOrDefault(candidate => candidate.Id == id);
            if (set is null) continue;
            foreach (var pattern in set.Patterns) yield return pattern;
        }
        // Personal patterns come last so they can override any set pattern. This is a lazy
        // iterator; nothing is looked up until the result is enumerated.
        foreach (var pattern in customPatterns) yield return pattern;
    }

    /// <summary>The three built-in sets, in display order.</summary>
    public static IReadOnlyList<ExclusionSet> All { get; } =
    [
        new(System, [
            "Thumbs.db",    // Windows thumbnail cache, rewritten on every folder visit
            "desktop.ini",  // folder layout and icon assignment
            ".DS_Store"     // Finder metadata met on shared drives
        ]),
        new(Office, [
            "~$*",          // Word, Excel and PowerPoint lock files — the document is still open
            "*.tmp",        // anonymous application temp files
            "*.~lock*"      // LibreOffice lock files
        ]),
        new(Development, [
            "node_modules/",
            ".git/",
            "bin/",
            "obj/"
        ])
    ];
}
