/*
 * Presents every bucket of an account as one file system whose root lists the buckets and whose
 * first path segment picks a bucket. Each call splits its path with Split and checks the bucket
 * against the listing where needed. It then opens that bucket's own IBucketFileSystem once through
 * OpenBucketAsync and passes the rest of the path on. Returned entries are rewritten with Outer so
 * their paths carry the bucket again. The bucket listing is cached for thirty seconds behind a
 * lock and shared by all probes, while opened bucket file systems stay in _buckets until
 * DisposeAsync closes them. Open files get their own handle numbers that map straight to the
 * bucket's file system and its inner handle, so reads and writes skip path handling entirely.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using S3BucketClient.Modules.FileSystem.Application.DTO;
using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Modules.FileSystem.Resources;

namespace S3BucketClient.Modules.FileSystem.Application.Services;

/// <summary>
/// <see cref="IBucketFileSystem"/> over a whole account: the first path segment names the bucket and the rest is delegated to
/// a per-bucket file system, opened lazily through the supplied factory. The root is the bucket list itself.
/// </summary>
public sealed class AccountFileSystem : IBucketFileSystem
{
    /// <summary>
    /// Listings older than this are fetched again; GetBucketsAsync compares with a strict
    /// greater-than, so a listing exactly thirty seconds old is still reused.
    /// </summary>
    private static readonly TimeSpan BucketListTtl = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Supplies the account's buckets; only GetBucketsAsync calls it, and only while the list lock
    /// is held.
    /// </summary>
    private readonly Func<CancellationToken, Task<IReadOnlyList<BucketInfo>>> _listBuckets;
    /// <summary>
    /// Opens one bucket by name; OpenBucketAsync always passes CancellationToken.None and calls it
    /// only through the Lazy stored for that bucket.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<IBucketFileSystem>> _openBucket;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Timestamp for the root entry and for buckets whose listing carries no creation time.
    /// </summary>
    private readonly DateTimeOffset _openedAt;
    /// <summary>
    /// Disposed last in DisposeAsync, after the bucket file systems and the list lock.
    /// </summary>
    private readonly IDisposable? _owned;
    /// <summary>
    /// Maps a bucket name, matched case-sensitively, to its one shared opening; the Lazy means that
    /// even if racing GetOrAdd calls build several wrappers, only the stored one is ever evaluated.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<Task<IBucketFileSystem>>> _buckets = new(StringComparer.Ordinal);

    // Each outer handle keeps the bucket's file system and its own inner handle, so later calls need no path lookup.
    private readonly ConcurrentDictionary<ulong, (IBucketFileSystem FileSystem, FileHandle Handle, string Bucket)> _handles = new();
    /// <summary>
    /// Allows one listing refresh at a time, so concurrent probes wait for the same fetch instead
    /// of each calling _listBuckets.
    /// </summary>
    private readonly SemaphoreSlim _bucketListLock = new(1, 1);
    private IReadOnlyList<BucketInfo>? _bucketList;
    private DateTimeOffset _bucketListAt;
    /// <summary>
    /// Last handle number issued; incremented atomically, so the first handle is 1 and no number
    /// repeats while this instance lives.
    /// </summary>
    private long _lastHandle;
    /// <summary>
    /// 0 while live and 1 once DisposeAsync has started; set with Interlocked.Exchange so the
    /// disposal body runs once.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// Nothing is listed or opened here; both happen lazily on first use.
    /// </summary>
    public AccountFileSystem(
        string volumeLabel,
        bool isReadOnly,
        Func<CancellationToken, Task<IReadOnlyList<BucketInfo>>> listBuckets,
        Func<string, CancellationToken, Task<IBucketFileSystem>> openBucket,
        TimeProvider timeProvider,
        FileSystemFeatures features = FileSystemFeatures.ObjectStorage,
        IDisposable? owned = null)
    {
        VolumeLabel = volumeLabel;
        Features = features;
        _owned = owned;
        IsReadOnly = isReadOnly;
        _listBuckets = listBuckets;
        _openBucket = openBucket;
        _timeProvider = timeProvider;
        _openedAt = timeProvider.GetUtcNow();
    }

    public string VolumeLabel { get; }

    public bool IsReadOnly { get; }

    public FileSystemFeatures Features { get; }

    public async Task<FileSystemEntry?> GetEntryAsync(string path, CancellationToken cancellationToken)
    {
        var (bucket, inner) = Split(path);
        if (bucket is null)
        {
            // The root is made up locally, so asking for it never touches the listing or any
            // bucket.
            return new FileSystemEntry("/", string.Empty, IsDirectory: true, Size: 0, _openedAt);
        }

        if (inner == "/")
        {
            // A bucket itself is answered from the listing; probing one needs no connection at all.
            var info = await FindBucketAsync(bucket, cancellationToken);
            return info is null ? null : BucketEntry(info);
        }

        // Only confirmed buckets are opened, so probing a missing one needs no connection.
        if (await FindBucketAsync(bucket, cancellationToken) is null)
        {
            return null;
        }

        var fileSystem = await OpenBucketAsync(bucket, cancellationToken);
        var entry = await fileSystem.GetEntryAsync(inner, cancellationToken);
        // Inner entries have bucket-relative paths; Outer puts the bucket back, so "/a.jpg" in
        // bucket photos becomes "/photos/a.jpg".
        return entry is null ? null : Outer(bucket, entry);
    }

    public async Task<IReadOnlyList<FileSystemEntry>> ListDirectoryAsync(string path, CancellationToken cancellationToken)
    {
        var (bucket, inner) = Split(path);
        if (bucket is null)
        {
            // The root listing is the cached bucket list, already sorted by name ignoring case,
            // with each bucket shown as a directory.
            return (await GetBucketsAsync(cancellationToken)).Select(BucketEntry).ToList();
        }

        // Checked before opening, so listing an unknown bucket fails with NotFound for the whole
        // path instead of with whatever the opener raises.
        if (await FindBucketAsync(bucket, cancellationToken) is null)
        {
            throw FileSystemException.NotFound(path);
        }

        var fileSystem = await OpenBucketAsync(bucket, cancellationToken);
        var entries = await fileSystem.ListDirectoryAsync(inner, cancellationToken);
        return entries.Select(child => Outer(bucket, child)).ToList();
    }

    public async Task<FileHandle> OpenFileAsync(string path, FileOpenOptions options, CancellationToken cancellationToken)
    {
        // Files can't sit at the root or be a bucket itself, so both are rejected before any
        // bucket is opened.
        var (bucket, inner) = RequireInsideBucket(path);
        var fileSystem = await OpenBucketAsync(bucket, cancellationToken);
        var handle = await fileSystem.OpenFileAsync(inner, options, cancellationToken);
        // A fresh outer number is issued because inner handles come from different bucket file
        // systems and need not be unique across them.
        var id = (ulong)Interlocked.Increment(ref _lastHandle);
        // Stored only after the inner open succeeds, so a failed open leaves no entry behind.
        _handles[id] = (fileSystem, handle, bucket);
        return new FileHandle(id);
    }

    public FileSystemEntry GetOpenFileEntry(FileHandle handle)
    {
        // Resolve throws InvalidHandle for numbers that were never issued or are already closed.
        var (fileSystem, inner, bucket) = Resolve(handle);
        return Outer(bucket, fileSystem.GetOpenFileEntry(inner));
    }

    public Task<int> ReadAsync(FileHandle handle, long offset, Memory<byte> buffer, CancellationToken cancellationToken)
    {
        var (fileSystem, inner, _) = Resolve(handle);
        return fileSystem.ReadAsync(inner, offset, buffer, cancellationToken);
    }

    public Task<int> WriteAsync(FileHandle handle, long offset, ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
        var (fileSystem, inner, _) = Resolve(handle);
        return fileSystem.WriteAsync(inner, offset, data, cancellationToken);
    }

    public Task SetLengthAsync(FileHandle handle, long length, CancellationToken cancellationToken)
    {
        var (fileSystem, inner, _) = Resolve(handle);
        return fileSystem.SetLengthAsync(inner, length, cancellationToken);
    }

    public Task FlushAsync(FileHandle handle, CancellationToken cancellationToken)
    {
        var (fileSystem, inner, _) = Resolve(handle);
        return fileSystem.FlushAsync(inner, cancellationToken);
    }

    public async Task CloseAsync(FileHandle handle, CancellationToken cancellationToken)
    {
        // The entry is removed before the inner close, so the outer handle is gone even if the
        // bucket's close then throws.
        if (!_handles.TryRemove(handle.Value, out var open))
        {
            throw new FileSystemException(FileSystemError.InvalidHandle, string.Format(Strings.HandleNotOpen, handle));
        }

        await open.FileSystem.CloseAsync(open.Handle, cancellationToken);
    }

    public async Task CreateDirectoryAsync(string path, CancellationToken cancellationToken)
    {
        // A path at the root or naming a bucket would mean creating a bucket, which this type
        // refuses with its own message; DeleteDirectoryAsync does the same for deleting one.
        var (bucket, inner) = RequireInsideBucket(path, Strings.CannotCreateBuckets);
        var fileSystem = await OpenBucketAsync(bucket, cancellationToken);
        await fileSystem.CreateDirectoryAsync(inner, cancellationToken);
    }

    public async Task DeleteFileAsync(string path, CancellationToken cancellationToken)
    {
        var (bucket, inner) = RequireInsideBucket(path);
        var fileSystem = await OpenBucketAsync(bucket, cancellationToken);
        await fileSystem.DeleteFileAsync(inner, cancellationToken);
    }

    public async Task DeleteDirectoryAsync(string path, CancellationToken cancellationToken)
    {
        var (bucket, inner) = RequireInsideBucket(path, Strings.CannotDeleteBuckets);
        var fileSystem = await OpenBucketAsync(bucket, cancellationToken);
        await fileSystem.DeleteDirectoryAsync(inner, cancellationToken);
    }

    public async Task MoveAsync(string sourcePath, string destinationPath, bool replaceExisting, CancellationToken cancellationToken)
    {
        var (bucket, sourceInner) = RequireInsideBucket(sourcePath, Strings.CannotRenameBuckets);
        var (destinationBucket, destinationInner) = RequireInsideBucket(destinationPath, Strings.CannotRenameBuckets);
        // Both ends must lie inside a bucket, and the names are compared case-sensitively; a move
        // across buckets is refused rather than done some other way.
        if (bucket != destinationBucket)
        {
            throw new FileSystemException(FileSystemError.InvalidPath, Strings.CannotMoveBetweenBuckets);
        }

        var fileSystem = await OpenBucketAsync(bucket, cancellationToken);
        await fileSystem.MoveAsync(sourceInner, destinationInner, replaceExisting, cancellationToken);
    }

    public async Task<ObjectAccessControl> GetAccessControlAsync(string path, CancellationToken cancellationToken)
    {
        var (bucket, inner) = RequireInsideBucket(path);
        var fileSystem = await OpenBucketAsync(bucket, cancellationToken);
        return await fileSystem.GetAccessControlAsync(inner, cancellationToken);
    }

    public async Task SetAccessControlAsync(string path, ObjectAccessControl accessControl, CancellationToken cancellationToken)
    {
        var (bucket, inner) = RequireInsideBucket(path);
        var fileSystem = await OpenBucketAsync(bucket, cancellationToken);
        await fileSystem.SetAccessControlAsync(inner, accessControl, cancellationToken);
    }

    public async Task<int> ReadRangeAsync(string path, long offset, Memory<byte> buffer, CancellationToken cancellationToken)
    {
        var (bucket, inner) = RequireInsideBucket(path);
        var fileSystem = await OpenBucketAsync(bucket, cancellationToken);
        return await fileSystem.ReadRangeAsync(inner, offset, buffer, cancellationToken);
    }

    public async Task<FileSystemEntry> UploadFileAsync(string localPath, string path, IProgress<long>? progress, CancellationToken cancellationToken)
    {
        // The bucket's own upload replaces the object only with the whole file, so an upload that
        // fails part way leaves the existing object as it was.
        var (bucket, inner) = RequireInsideBucket(path);
        var fileSystem = await OpenBucketAsync(bucket, cancellationToken);
        return Outer(bucket, await fileSystem.UploadFileAsync(localPath, inner, progress, cancellationToken));
    }

    public async Task<IReadOnlyDictionary<string, string>> GetMetadataAsync(string path, CancellationToken cancellationToken)
    {
        var (bucket, inner) = RequireInsideBucket(path);
        var fileSystem = await OpenBucketAsync(bucket, cancellationToken);
        return await fileSystem.GetMetadataAsync(inner, cancellationToken);
    }

    public async Task SetMetadataAsync(string path, IReadOnlyDictionary<string, string> metadata, CancellationToken cancellationToken)
    {
        var (bucket, inner) = RequireInsideBucket(path);
        var fileSystem = await OpenBucketAsync(bucket, cancellationToken);
        await fileSystem.SetMetadataAsync(inner, metadata, cancellationToken);
    }

    public async Task<ShareLink> CreateShareLinkAsync(string path, ShareLinkRequest request, CancellationToken cancellationToken)
    {
        var (bucket, inner) = RequireInsideBucket(path);
        var fileSystem = await OpenBucketAsync(bucket, cancellationToken);
        return await fileSystem.CreateShareLinkAsync(inner, request, cancellationToken);
    }

    public async Task<BucketVersioning> GetVersioningAsync(string path, CancellationToken cancellationToken)
    {
        // Unlike RequireInsideBucket, this accepts the bucket path itself, since versioning is a
        // bucket setting; only the root is refused.
        var (bucket, inner) = RequireBucket(path);
        var fileSystem = await OpenBucketAsync(bucket, cancellationToken);
        return await fileSystem.GetVersioningAsync(inner, cancellationToken);
    }

    public async Task SetVersioningAsync(string path, bool enabled, CancellationToken cancellationToken)
    {
        var (bucket, inner) = RequireBucket(path);
        var fileSystem = await OpenBucketAsync(bucket, cancellationToken);
        await fileSystem.SetVersioningAsync(inner, enabled, cancellationToken);
    }

    public async Task SetNoncurrentVersionExpirationAsync(string path, int? days, CancellationToken cancellationToken)
    {
        var (bucket, inner) = RequireBucket(path);
        var fileSystem = await OpenBucketAsync(bucket, cancellationToken);
        await fileSystem.SetNoncurrentVersionExpirationAsync(inner, days, cancellationToken);
    }

    public async Task<ObjectVersionPage> ListVersionsAsync(string path, VersionPageToken? token, CancellationToken cancellationToken)
    {
        var (bucket, inner) = RequireInsideBucket(path);
        var fileSystem = await OpenBucketAsync(bucket, cancellationToken);
        var page = await fileSystem.ListVersionsAsync(inner, token, cancellationToken);
        // Version records carry inner paths too, so each one is rewritten with OuterPath while the
        // page's other fields are kept.
        return page with { Versions = page.Versions.Select(version => version with { Path = OuterPath(bucket, version.Path) }).ToList() };
    }

    public async Task<IReadOnlyList<FileSystemEntry>> ListDeletedAsync(string directory, CancellationToken cancellationToken)
    {
        var (bucket, inner) = Split(directory);
        // The root holds no deleted objects and answers empty; a bucket path is not checked
        // against the listing here, unlike ListDirectoryAsync.
        if (bucket is null)
        {
            return [];
        }

        var entries = await (await OpenBucketAsync(bucket, cancellationToken)).ListDeletedAsync(inner, cancellationToken);
        return entries.Select(entry => Outer(bucket, entry)).ToList();
    }

    public async Task DownloadVersionAsync(string path, string versionId, string localPath, CancellationToken cancellationToken)
    {
        var (bucket, inner) = RequireInsideBucket(path);
        var fileSystem = await OpenBucketAsync(bucket, cancellationToken);
        await fileSystem.DownloadVersionAsync(inner, versionId, localPath, cancellationToken);
    }

    public async Task RestoreVersionAsync(string path, string versionId, CancellationToken cancellationToken)
    {
        var (bucket, inner) = RequireInsideBucket(path);
        var fileSystem = await OpenBucketAsync(bucket, cancellationToken);
        await fileSystem.RestoreVersionAsync(inner, versionId, cancellationToken);
    }

    public async Task<int> RestoreDeletedAsync(string path, bool isDirectory, IProgress<int>? progress, CancellationToken cancellationToken)
    {
        var (bucket, inner) = RequireInsideBucket(path);
        var fileSystem = await OpenBucketAsync(bucket, cancellationToken);
        return await fileSystem.RestoreDeletedAsync(inner, isDirectory, progress, cancellationToken);
    }

    public async Task DeleteVersionAsync(string path, string versionId, CancellationToken cancellationToken)
    {
        var (bucket, inner) = RequireInsideBucket(path);
        var fileSystem = await OpenBucketAsync(bucket, cancellationToken);
        await fileSystem.DeleteVersionAsync(inner, versionId, cancellationToken);
    }

    // Inside a bucket the search is delegated as is; at the root it walks every listed bucket whose name the prefix may match.
    public async IAsyncEnumerable<FileSystemEntry> SearchAsync(string directory, string prefix, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Normalized once so the same prefix drives both the bucket filter and the part handed to
        // each bucket.
        prefix = SearchPrefix.Normalize(prefix);
        var (bucket, inner) = Split(directory);
        if (bucket is not null)
        {
            if (await FindBucketAsync(bucket, cancellationToken) is null)
            {
                throw FileSystemException.NotFound(directory);
            }

            var fileSystem = await OpenBucketAsync(bucket, cancellationToken);
            await foreach (var entry in fileSystem.SearchAsync(inner, prefix, cancellationToken))
            {
                yield return Outer(bucket, entry);
            }

            yield break;
        }

        // A name-prefix wholly under one bucket narrows the walk to it.
        foreach (var info in await GetBucketsAsync(cancellationToken))
        {
            // Buckets that SearchPrefix rules out are skipped without ever being opened.
            if (!SearchPrefix.MayContainMatches(info.Name, prefix, StringComparison.Ordinal))
            {
                continue;
            }

            // Prefix "photos/2024" leaves "2024" to search from the root of bucket photos; a
            // prefix without "photos/" in front, such as "pho", leaves an empty prefix for that
            // bucket.
            var rest = prefix.StartsWith(info.Name + '/', StringComparison.Ordinal) ? prefix[(info.Name.Length + 1)..] : string.Empty;
            // Buckets are opened one at a time, in listing order, only as the enumeration reaches
            // them.
            var fileSystem = await OpenBucketAsync(info.Name, cancellationToken);
            await foreach (var entry in fileSystem.SearchAsync(PathPolicy.RootDirectory, rest, cancellationToken))
            {
                yield return Outer(info.Name, entry);
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Second and later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
        {
            return;
        }

        // One bucket failing to close (its connection is already gone, say) must not leak the rest.
        foreach (var opening in _buckets.Values)
        {
            try
            {
                // Awaiting the Lazy's task also waits for openings still in progress; an opening
                // that failed throws here and is swallowed like a failing close.
                await (await opening.Value).DisposeAsync();
            }
            catch
            {
            }
        }

        _buckets.Clear();
        // The list lock and then the owned resource are released only after every bucket has been
        // dealt with.
        _bucketListLock.Dispose();
        _owned?.Dispose();
    }

    internal static (string? Bucket, string Inner) Split(string path)
    {
        // Backslashes count as separators and outer slashes are dropped, so \photos\2024\a.jpg and
        // /photos/2024/a.jpg/ both give bucket photos with inner path /2024/a.jpg.
        var trimmed = path.Replace('\\', '/').Trim('/');
        if (trimmed.Length == 0)
        {
            // An empty or all-slash path means the account root, signalled by a null bucket.
            return (null, PathPolicy.RootDirectory);
        }

        var index = trimmed.IndexOf('/');
        // A single segment such as "photos" names the bucket itself and maps to that bucket's
        // root; otherwise everything after the first slash, with a slash put back in front, is the
        // inner path.
        return index < 0
            ? (trimmed, PathPolicy.RootDirectory)
            : (trimmed[..index], '/' + trimmed[(index + 1)..]);
    }

    private static (string Bucket, string Inner) RequireInsideBucket(string path, string? message = null)
    {
        var (bucket, inner) = Split(path);
        // A caller's message wins when given; otherwise the default tells whether the root or a
        // bucket itself was hit.
        return bucket is null || inner == PathPolicy.RootDirectory
            ? throw new FileSystemException(
                FileSystemError.InvalidPath,
                message ?? (bucket is null ? Strings.BucketListNotChangeable : string.Format(Strings.IsABucket, bucket)))
            : (bucket, inner);
    }

    private static (string Bucket, string Inner) RequireBucket(string path)
    {
        var (bucket, inner) = Split(path);
        return bucket is null
            ? throw new FileSystemException(FileSystemError.InvalidPath, Strings.SelectBucketFirst)
            : (bucket, inner);
    }

    /// <summary>
    /// The bucket's root maps to "/photos" rather than "/photos/"; any other inner path is appended
    /// unchanged.
    /// </summary>
    private static string OuterPath(string bucket, string path) => "/" + bucket + (path == PathPolicy.RootDirectory ? string.Empty : path);

    /// <summary>
    /// Only the entry for the bucket's root takes the bucket name; every other entry keeps its own
    /// name.
    /// </summary>
    private static FileSystemEntry Outer(string bucket, FileSystemEntry entry) =>
        entry with { Path = OuterPath(bucket, entry.Path), Name = entry.Path == PathPolicy.RootDirectory ? bucket : entry.Name };

    /// <summary>
    /// Bucket entries are directories of size zero dated by the listing's creation time or, failing
    /// that, the time this instance was created.
    /// </summary>
    private FileSystemEntry BucketEntry(BucketInfo bucket) => new(
        "/" + bucket.Name,
        bucket.Name,
        IsDirectory: true,
        Size: 0,
        bucket.CreatedAt ?? _openedAt);

    private (IBucketFileSystem FileSystem, FileHandle Handle, string Bucket) Resolve(FileHandle handle) =>
        _handles.TryGetValue(handle.Value, out var open)
            ? open
            : throw new FileSystemException(FileSystemError.InvalidHandle, string.Format(Strings.HandleNotOpen, handle));

    private async Task<BucketInfo?> FindBucketAsync(string bucket, CancellationToken cancellationToken)
    {
        // Names match ordinally and case-sensitively, even though the list is sorted ignoring
        // case.
        var info = (await GetBucketsAsync(cancellationToken)).FirstOrDefault(info => info.Name == bucket);
        if (info is not null)
        {
            return info;
        }

        // A bucket that already opened successfully still counts even when it is missing from the listing.
        return _buckets.TryGetValue(bucket, out var opening) && opening.Value.IsCompletedSuccessfully ? new BucketInfo(bucket, null) : null;
    }

    private async Task<IReadOnlyList<BucketInfo>> GetBucketsAsync(CancellationToken cancellationToken)
    {
        // Explorer probes each level, so the listing is paid for once and shared.
        await _bucketListLock.WaitAsync(cancellationToken);
        try
        {
            var now = _timeProvider.GetUtcNow();
            // Refetched when nothing is cached yet or the cache has expired; a failing fetch
            // leaves the old list and its time untouched, so the next call tries again.
            if (_bucketList is null || now - _bucketListAt > BucketListTtl)
            {
                // Sorted into a new list, so every caller until the next refresh shares one
                // snapshot.
                _bucketList = (await _listBuckets(cancellationToken)).OrderBy(bucket => bucket.Name, StringComparer.OrdinalIgnoreCase).ToList();
                _bucketListAt = now;
            }

            return _bucketList;
        }
        finally
        {
            _bucketListLock.Release();
        }
    }

    private async Task<IBucketFileSystem> OpenBucketAsync(string bucket, CancellationToken cancellationToken)
    {
        // Checked first so no new opening is started on a disposed instance.
        ObjectDisposedException.ThrowIf(_disposed == 1, this);
        // The opening runs detached from the caller's token: several callers can share one
        // open, and one cancelling must not fail them all. Cancellation only abandons the wait.
        var opening = _buckets.GetOrAdd(bucket, name => new Lazy<Task<IBucketFileSystem>>(() => _openBucket(name, CancellationToken.None)));
        try
        {
            // WaitAsync lets this caller stop waiting on cancellation while the shared opening
            // carries on for everyone else.
            return await opening.Value.WaitAsync(cancellationToken);
        }
        catch when (opening.Value.IsFaulted)
        {
            // A faulted opening is dropped so that the next call tries again.
            _buckets.TryRemove(new KeyValuePair<string, Lazy<Task<IBucketFileSystem>>>(bucket, opening));
            // The removal above matches key and value together, so a newer opening another caller
            // already stored is kept; a cancelled wait on a healthy opening never enters this
            // catch, so that opening stays cached.
            throw;
        }
    }
}
