using S3BucketClient.Modules.Sync.Domain.Services;
using S3BucketClient.Modules.Sync.Domain.ValueObjects;

namespace S3BucketClient.Modules.Sync.Application.Services;

/// <summary>
/// Decides whether a scanned entry belongs to the synchronization. Patterns and exclusions are
/// matched against the <i>relative</i> path, which is identical on both sides, so one rule set
/// governs both trees.
/// </summary>
public sealed class ScanFilter(
    ExclusionMatcher matcher,
    long? maxFileSize,
    bool skipHidden)
{
    public bool IsExcluded(TreeEntry entry)
    {
        if (InternalNames.IsInternal(entry.Name))
            return true;

        if (skipHidden && entry.IsHidden)
            return true;

        // Directories are never dropped for size; only files are compared against the limit.
        if (!entry.IsDirectory && maxFileSize is { } limit && entry.Size > limit)
            return true;

        // An empty matcher excludes nothing, so the path match is skipped entirely.
        return !matcher.IsEmpty && matcher.IsExcluded(entry.Path, entry.IsDirectory);
    }
}
