using S3BucketClient.Modules.Sync.Domain.ValueObjects;

namespace S3BucketClient.Modules.Sync.Application.Services;

/// <summary>
/// Flattens a side into a tree by listing whole levels at once. The tree is built one level per
/// request; to keep that cheap, every directory of a level is listed concurrently (up to the
/// configured parallelism) instead of strictly one after the other.
/// </summary>
public static class SyncScanner
{
    public static async Task<ScanResult> ScanAsync(
        ISyncSide side,
        ScanFilter filter,
        int parallelism,
        CancellationToken cancellationToken)
    {
        var entries = new Dictionary<string, TreeEntry>(StringComparer.Ordinal);
        var excluded = 0;

        // The empty relative path is the side's root, so the first level lists the root itself.
        var level = new List<string> { string.Empty };
        // Listing concurrency is kept between 1 and 16; for example, 0 becomes 1 and 40 becomes
        // 16.
        var limit = Math.Clamp(parallelism, 1, 16);

        while (level.Count > 0)
        {
            // Each listing is stored at its directory's index, so merging follows level order
            // regardless of which request finishes first.
            var listings = new IReadOnlyList<TreeEntry>[level.Count];
            await Parallel.ForEachAsync(
                Enumerable.Range(0, level.Count),
                new ParallelOptions { MaxDegreeOfParallelism = limit, CancellationToken = cancellationToken },
                async (index, token) => listings[index] = await side.ListAsync(level[index], token));

            var next = new List<string>();
            foreach (var listing in listings)
            {
                foreach (var entry in listing)
                {
                    // An excluded directory is never queued for the next level, so nothing below
                    // it is listed or counted.
                    if (filter.IsExcluded(entry))
                    {
                        excluded++;
                        continue;
                    }

                    entries[entry.Path] = entry;
                    if (entry.IsDirectory)
                        next.Add(entry.Path);
                }
            }

            // The loop ends when a level yields no directories.
            level = next;
        }

        return new ScanResult(entries, excluded);
    }
}
