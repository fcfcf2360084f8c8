using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

namespace S3BucketClient.Modules.FileSystem.Contracts;

/// <summary>
/// Matching a <i>prefix</i> rather than a whole key. Search accepts one so a folder's entire
/// contents can be found at once; matching against a prefix is what that means. Every provider
/// that searches locally goes through here, so they agree on what "the same word shape across
/// providers" means for a subfolder search.
/// </summary>
public static class SearchPrefix
{
    /// <summary>
    /// Brings a prefix to one form: forward slashes only, no leading slash, no doubled slashes.
    /// </summary>
    public static string Normalize(string prefix)
    {
        // A null or empty prefix becomes "", which every path starts with, so the walk then yields
        // every file.
        if (string.IsNullOrEmpty(prefix))
        {
            return "";
        }

        var trimmed = prefix.Replace('\\', '/').TrimStart('/');
        // One Replace pass can leave doubles behind: "a///b" becomes "a//b", so it repeats until
        // none remain.
        while (trimmed.Contains("//", System.StringComparison.Ordinal))
        {
            trimmed = trimmed.Replace("//", "/", System.StringComparison.Ordinal);
        }

        return trimmed;
    }

    /// <summary>
    /// Can <paramref name="relativeFolder"/>'s subtree contain anything under
    /// <paramref name="prefix"/>? True when the folder is on the way to the prefix as well as
    /// when it already starts with it — "images" may yet hold "images2024/…", and it matters
    /// that a prefix of "images/2024" does not then reject that folder outright.
    /// </summary>
    public static bool MayContainMatches(
        string relativeFolder, string prefix, System.StringComparison comparison = System.StringComparison.Ordinal)
    {
        // The trailing slash stops a sibling with a longer name from counting. For prefix "a/bc",
        // folder "a/b" is skipped, while prefixes "a/b" and "a/b/c" both get it descended into.
        var folder = relativeFolder + "/";
        return folder.StartsWith(prefix, comparison) || prefix.StartsWith(folder, comparison);
    }

    /// <summary>
    /// Walks a tree depth-first, yielding each <i>file</i> whose folder-relative path begins
    /// with <paramref name="prefix"/> as it is found. One level at a time, because a level
    /// listing is the only thing every provider can answer; a folder is descended into only
    /// when it could still hold matches (see <see cref="MayContainMatches"/>).
    ///
    /// Depth-first, so the first match arrives after one root-to-file descent — and the caller
    /// can stop that descent by cancelling, rather than having the whole tree built first just
    /// to be cut down to a page.
    /// </summary>
    public static async IAsyncEnumerable<FileSystemEntry> WalkAsync(
        IBucketFileSystem fileSystem,
        string directory,
        string prefix,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        prefix = Normalize(prefix);
        // An empty root stands for the top of the tree; listing it uses "/".
        var root = directory.TrimEnd('/');
        // The empty relative path is the starting directory itself. Entries are pushed in listing
        // order and popped in reverse, so sibling folders are visited last-listed first.
        var pending = new Stack<string>([""]);

        while (pending.TryPop(out var relative))
        {
            var absolute = relative.Length == 0
                ? root.Length == 0 ? "/" : root
                : root + "/" + relative;

            foreach (var entry in await fileSystem.ListDirectoryAsync(absolute, cancellationToken))
            {
                var childRelative = relative.Length == 0 ? entry.Name : relative + "/" + entry.Name;
                if (entry.IsDirectory)
                {
                    // Folders are never yielded. They are only queued when they can still lead to
                    // a match.
                    if (MayContainMatches(childRelative, prefix))
                    {
                        pending.Push(childRelative);
                    }

                    continue;
                }

                // Ordinal, like the default comparison used when pruning folders above. A
                // different comparison here would yield files from folders that pruning treats
                // differently.
                if (childRelative.StartsWith(prefix, System.StringComparison.Ordinal))
                {
                    yield return entry;
                }
            }
        }
    }
}
