/*
 * Holds remote directory listings per directory path, each stamped with its fetch time and served
 * only while younger than the TTL. Upsert and Remove patch an already-cached parent in place, and
 * Remove and InvalidateTree also drop cached listings at or below a path. Every member works under
 * one lock.
 */
using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Modules.FileSystem.Domain.ValueObjects;

namespace S3BucketClient.Modules.FileSystem.Application.Services;

/// <summary>
/// TTL + write-through cache for remote directory listings.
/// Key = parent VirtualPath.
/// </summary>
public sealed class DirectoryListingCache
{
    private readonly TimeSpan _ttl;
    private readonly TimeProvider _timeProvider;
    private readonly Lock _lock = new();
    private readonly Dictionary<VirtualPath, Listing> _listings = new();

    public DirectoryListingCache(TimeSpan ttl, TimeProvider timeProvider)
    {
        _ttl = ttl;
        _timeProvider = timeProvider;
    }

    public bool TryGet(VirtualPath directory, out IReadOnlyDictionary<string, FileSystemEntry> children)
    {
        lock (_lock)
        {
            // A listing fetched at time t with a 30-second TTL is a hit only up to just before
            // t+30s; at exactly t+30s the difference equals the TTL and it misses.
            if (_listings.TryGetValue(directory, out var listing)
                && _timeProvider.GetUtcNow() - listing.FetchedAt < _ttl)
            {
                // A copy is returned, so callers cannot alter the cached children, and later
                // Upserts do not show up in a snapshot already handed out.
                children = new Dictionary<string, FileSystemEntry>(listing.Children, StringComparer.Ordinal);
                return true;
            }

            // An expired listing is dropped here; for an absent key this is a no-op.
            _listings.Remove(directory);
            children = null;
            return false;
        }
    }

    public void Set(VirtualPath directory, IEnumerable<FileSystemEntry> children)
    {
        lock (_lock)
        {
            // This replaces the whole listing and resets its fetch time. ToDictionary throws if
            // two children share a name.
            _listings[directory] = new Listing(
                _timeProvider.GetUtcNow(),
                children.ToDictionary(child => child.Name, StringComparer.Ordinal));
        }
    }

    /// <summary>Write-through: reflects a create/update/rename in an already-cached parent.</summary>
    public void Upsert(VirtualPath path, FileSystemEntry entry)
    {
        lock (_lock)
        {
            // An uncached parent is left alone. A patch does not refresh FetchedAt, so the listing
            // still expires on its original schedule.
            if (_listings.TryGetValue(path.Parent, out var listing))
            {
                listing.Children[path.Name] = entry;
            }
        }
    }

    /// <summary>Removes an entry from cached parent and invalidates cached subtree snapshots.</summary>
    public void Remove(VirtualPath path)
    {
        lock (_lock)
        {
            if (_listings.TryGetValue(path.Parent, out var listing))
            {
                listing.Children.Remove(path.Name);
            }

            InvalidateTreeLocked(path);
        }
    }

    public void Invalidate(VirtualPath directory)
    {
        lock (_lock)
        {
            _listings.Remove(directory);
        }
    }

    public void InvalidateTree(VirtualPath directory)
    {
        lock (_lock)
        {
            InvalidateTreeLocked(directory);
        }
    }

    private void InvalidateTreeLocked(VirtualPath directory)
    {
        // The matching keys are copied with ToList first, because removing from the dictionary
        // while enumerating it would throw.
        foreach (var key in _listings.Keys.Where(key => key.IsSameOrDescendantOf(directory)).ToList())
        {
            _listings.Remove(key);
        }
    }

    private sealed record Listing(DateTimeOffset FetchedAt, Dictionary<string, FileSystemEntry> Children);
}
