using S3BucketClient.Modules.Sync.Application.Abstractions;
using S3BucketClient.Modules.Sync.Domain.Entities;
using S3BucketClient.Modules.Sync.Domain.ValueObjects;

namespace S3BucketClient.Modules.Sync.Application.Services;

/// <summary>A capped enumeration of a deployment directory for the exclusion preview.</summary>
public sealed class ExclusionPreview
{
    private readonly List<TreeEntry> _entries = new();

    /// <summary>Entries captured inside the cap.</summary>
    public int Count => _entries.Count;

    /// <summary>True when the directory had more entries than the cap; the counts are then
    /// lower bounds.</summary>
    public bool IsTruncated { get; private set; }

    /// <summary>
    /// Walks the directory breadth-first, stopping once <paramref name="limit"/> entries are
    /// captured (files and folders both count toward the cap).
    /// </summary>
    public static async Task<ExclusionPreview> ScanAsync(
        ILocalFileTree lister, int limit, CancellationToken cancellationToken)
    {
        var preview = new ExclusionPreview();
        var pending = new Queue<string>();
        // The empty path stands for the scanned root.
        pending.Enqueue("");

        while (pending.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string directory = pending.Dequeue();

            foreach (TreeEntry entry in await lister.ListAsync(directory, cancellationToken))
            {
                // The cap is checked before adding, so IsTruncated is set only when an entry
                // beyond the limit actually exists. With a limit of zero or less, the first entry
                // truncates the scan.
                if (preview._entries.Count >= limit)
                {
                    preview.IsTruncated = true;
                    return preview;
                }

                preview._entries.Add(entry);
                if (entry.IsDirectory)
                {
                    pending.Enqueue(entry.Path);
                }
            }
        }

        return preview;
    }

    /// <summary>
    /// Counts files under the captured directories, applying the same matching as the engine.
    /// A directory is excluded when the filter excludes the directory itself or any ancestor.
    /// </summary>
    public ExclusionCounts Evaluate(SyncJob job)
    {
        ScanFilter filter = SyncEngine.CreateFilter(job);
        var excluded = new HashSet<string>(StringComparer.Ordinal);
        int total = 0;
        int skipped = 0;

        // Ordinal order sorts a directory's path before every path that extends it, so a directory
        // is added to the excluded set before its descendants are tested.
        foreach (TreeEntry entry in _entries.OrderBy(entry => entry.Path, StringComparer.Ordinal))
        {
            bool isExcluded = HasExcludedAncestor(entry.Path, excluded) || filter.IsExcluded(entry);

            if (entry.IsDirectory)
            {
                if (isExcluded)
                {
                    excluded.Add(entry.Path);
                }
            }
            else
            {
                // Only files count toward the totals. Folders only pass their exclusion on to
                // descendants.
                total++;
                if (isExcluded)
                {
                    skipped++;
                }
            }
        }

        return new ExclusionCounts(total, skipped);
    }

    private static bool HasExcludedAncestor(string path, HashSet<string> excludedDirectories)
    {
        if (excludedDirectories.Count == 0)
        {
            return false;
        }

        // Checks each parent prefix from nearest to farthest. For example, "a/b/c.txt" tests "a/b"
        // and then "a". A slash at index 0 yields no empty-prefix lookup.
        for (int slash = path.LastIndexOf('/'); slash > 0; slash = path.LastIndexOf('/', slash - 1))
        {
            if (excludedDirectories.Contains(path[..slash]))
            {
                return true;
            }
        }

        return false;
    }
}

/// <summary>File counts after applying a job's exclusion rules.</summary>
/// <param name="TotalFiles">Files found by the scan.</param>
/// <param name="ExcludedFiles">Files the exclusion rules would skip.</param>
public sealed record ExclusionCounts(int TotalFiles, int ExcludedFiles);
