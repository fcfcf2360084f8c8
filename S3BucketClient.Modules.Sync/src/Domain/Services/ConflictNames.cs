using System.Globalization;

namespace S3BucketClient.Modules.Sync.Domain.Services;

/// <summary>
/// Conflict-copy naming, in ONE place because every writer has to produce the
/// same name. Two writers inventing their own variant names is how a conflict
/// copy gets treated as a fresh change on the next run.
/// </summary>
/// <remarks>
/// <para>
/// <b>Why not "Name (conflict).txt".</b> One fixed suffix collides on the second
/// conflict of the day. Machine + timestamp makes a second copy a genuinely new
/// sibling, so nobody gets silent data loss.
/// </para>
/// <para>
/// <b>Why carry the machine name.</b> Two machines conflicting in the same minute
/// is exactly the multi-machine case — the suffix has to say who wrote it, or the
/// user sees two indistinguishable copies.
/// </para>
/// </remarks>
public static class ConflictNames
{
    /// <summary>
    /// Inserts the conflict marker before the extension:
    /// <c>invoice.pdf → invoice (konflikt PRACOVNI-PC 2026-04-09 14-02).pdf</c>.
    /// The stamp is formatted from <paramref name="localTime"/> as given.
    /// <paramref name="attempt"/> is the uniqueness counter; attempts above 1 are
    /// appended after the stamp.
    /// </summary>
    public static string Candidate(string path, string machineName, DateTimeOffset localTime, int attempt)
    {
        var slash = path.LastIndexOf('/');
        var dir = slash < 0 ? "" : path[..(slash + 1)];
        var file = path[(slash + 1)..];
        var dot = file.LastIndexOf('.');
        // A leading dot is not an extension split, so ".env" keeps its whole name as the stem and
        // the marker goes after it.
        var stem = dot > 0 ? file[..dot] : file;
        var ext = dot > 0 ? file[dot..] : "";

        var stamp = localTime.ToString("yyyy-MM-dd HH-mm", CultureInfo.InvariantCulture);
        // Attempt 1 carries no counter; attempt 2 gives "invoice (konflikt PRACOVNI-PC 2026-04-09
        // 14-02 2).pdf".
        var n = attempt <= 1 ? "" : $" {attempt}";
        return $"{dir}{stem} (konflikt {machineName} {stamp}{n}){ext}";
    }

    /// <summary>
    /// First free candidate. <paramref name="exists"/> answers "is this path taken
    /// on either side" — the caller knows its own side, this stays pure and
    /// unit-testable.
    /// </summary>
    public static string Create(string path, string machineName, DateTimeOffset localTime, Func<string, bool> exists)
    {
        // Starts at 1 so the first name tried is the counterless one; each taken name bumps the
        // counter by one.
        var attempt = 1;
        var candidate = Candidate(path, machineName, localTime, attempt);
        while (exists(candidate)) candidate = Candidate(path, machineName, localTime, ++attempt);
        return candidate;
    }
}
