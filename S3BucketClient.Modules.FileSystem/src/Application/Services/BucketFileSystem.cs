/*
 * Presents an object-storage bucket as a hierarchical file system: paths become keys through the
 * mapper, a directory's children come from a delimited list call kept in a short-lived listing
 * cache, and versioning calls list, restore and remove object versions. A file opened through a
 * handle is backed by a local file in the content cache, downloaded on first read or write and
 * uploaded when dirty on flush, last close, disposal or the next mount. All handles to one path
 * share one OpenFile, kept in _openFiles under _openFilesLock, while each OpenFile's own lock
 * serializes loading, resizing, uploading, deleting and moving its content. Because an open file
 * may not be stored yet, lookups, listings and searches overlay open files on what the store
 * returns. Storage failures pass through StorageCallAsync, which turns them into
 * FileSystemException errors naming the path.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using S3BucketClient.Modules.FileSystem.Application.Abstractions;
using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Modules.FileSystem.Domain.Entities;
using S3BucketClient.Modules.FileSystem.Domain.Services;
using S3BucketClient.Modules.FileSystem.Domain.ValueObjects;
using S3BucketClient.Modules.FileSystem.Resources;

namespace S3BucketClient.Modules.FileSystem.Application.Services;

/// <summary>
/// Disposal uploads dirty open files, clears every handle and disposes the storage client, so it
/// belongs after the last use of any handle; a handle used afterwards reports InvalidHandle.
/// </summary>
public sealed class BucketFileSystem : IBucketFileSystem, IAsyncDisposable
{
    /// <summary>How many keys are copied or deleted at once when a folder is moved or restored.</summary>
    private const int MoveParallelism = 8;

    private readonly IObjectStorageClient _storage;
    private readonly IContentCache _cache;
    private readonly ObjectKeyMapper _mapper;
    /// <summary>
    /// Per-directory child listings that expire after the configured TTL; the mutating methods
    /// upsert, remove or invalidate entries themselves, so a change shows up in lookups before the
    /// TTL runs out.
    /// </summary>
    private readonly DirectoryListingCache _listings;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger _logger;
    private readonly bool _clearCacheOnDispose;

    /// <summary>
    /// Taken once at construction and used as the modification time of every directory entry, since
    /// a folder here has no stored timestamp of its own.
    /// </summary>
    private readonly DateTimeOffset _mountedAt;

    /// <summary>
    /// Only advanced through Interlocked.Increment, so handle numbers are unique across concurrent
    /// opens and the first one issued is 1.
    /// </summary>
    private long _nextHandle;
    private readonly Lock _openFilesLock = new();
    /// <summary>
    /// Holds one OpenFile per path while at least one handle refers to it; an entry leaves on the
    /// last release, on deletion, on a move to another path or on disposal. Read and written only
    /// under _openFilesLock.
    /// </summary>
    private readonly Dictionary<VirtualPath, OpenFile> _openFiles = [];
    /// <summary>
    /// Concurrent because reads, writes, flushes and closes look handles up without _openFilesLock;
    /// each entry refers to its OpenFile directly, so a handle keeps the same OpenFile even after
    /// the path mapping changes.
    /// </summary>
    private readonly ConcurrentDictionary<ulong, HandleState> _handles = new();

    public BucketFileSystem(
        string volumeLabel,
        bool isReadOnly,
        IObjectStorageClient storage,
        IContentCache cache,
        ObjectKeyMapper mapper,
        TimeSpan directoryListingTtl,
        TimeProvider timeProvider,
        ILogger<BucketFileSystem> logger,
        bool clearCacheOnDispose = false)
    {
        VolumeLabel = volumeLabel;
        _clearCacheOnDispose = clearCacheOnDispose;
        IsReadOnly = isReadOnly;
        _storage = storage;
        _cache = cache;
        _mapper = mapper;
        _timeProvider = timeProvider;
        _logger = logger;
        // The listing cache reads time from the same provider as Now and the mount time, so
        // listing expiry follows the same clock.
        _listings = new DirectoryListingCache(directoryListingTtl, timeProvider);
        _mountedAt = timeProvider.GetUtcNow();
    }

    public string VolumeLabel { get; }

    public bool IsReadOnly { get; }

    /// <summary>
    /// An encrypted store drops share links and metadata editing from the object-storage feature
    /// set and adds the Encrypted flag; the two bits are masked out before the OR, so the result
    /// holds Encrypted whatever ObjectStorage contains.
    /// </summary>
    public FileSystemFeatures Features
        => _storage.IsEncrypted
            ? (FileSystemFeatures.ObjectStorage & ~(FileSystemFeatures.ShareLinks | FileSystemFeatures.EditableMetadata)) | FileSystemFeatures.Encrypted
            : FileSystemFeatures.ObjectStorage;

    /// <summary>
    /// Parses the text and delegates to the private VirtualPath lookup, which answers null rather
    /// than throwing for a missing entry.
    /// </summary>
    public Task<FileSystemEntry?> GetEntryAsync(string path, CancellationToken cancellationToken)
        => GetEntryAsync(VirtualPath.Parse(path), cancellationToken);

    public async Task<IReadOnlyList<FileSystemEntry>> ListDirectoryAsync(string path, CancellationToken cancellationToken)
    {
        var directory = VirtualPath.Parse(path);

        // "Cannot find path" means nothing by that name; "not a directory" and "unreadable" need the entry.
        await RequireDirectoryAsync(directory, cancellationToken);

        // Null only when the path is not a directory; RequireDirectoryAsync has already thrown for
        // that, so the throw below covers the path ceasing to be a directory between the two
        // lookups.
        var children = await GetChildrenAsync(directory, cancellationToken);

        // Sorted ordinally, so uppercase names come before lowercase ones: "Zeta" precedes
        // "alpha".
        return (children ?? throw FileSystemException.NotFound(directory.Value)).Values
            .OrderBy(child => child.Name, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// The one list call returns every key under the prefix, so a recursive listing is a single pass
    /// rather than one round trip per directory.
    /// </summary>
    public IAsyncEnumerable<FileSystemEntry> SearchAsync(
        string directory, string prefix, CancellationToken cancellationToken)
        => _storage.SupportsKeyPrefixSearch
            ? SearchByPrefixAsync(directory, prefix, cancellationToken)
            : SearchPrefix.WalkAsync(this, directory, prefix, cancellationToken);

    public async Task<FileHandle> OpenFileAsync(string path, FileOpenOptions options, CancellationToken cancellationToken)
    {
        var filePath = VirtualPath.Parse(path);

        // The root is always a directory, so opening it as a file fails before any lookup or
        // storage request.
        if (filePath.IsRoot)
        {
            throw FileSystemException.IsADirectory(filePath.Value);
        }

        // Only a write can change anything. A Windows read also asks for a few rights it does not need;
        // refusing those would block reading a file in a read-only volume.
        if (options.Write || options.Mode != FileOpenMode.Open)
        {
            // Any mode other than Open can create or truncate, so it counts as a change and is
            // refused on a read-only volume even when the handle itself does not ask to write.
            EnsureWritable();
        }

        // Open files are found here as well, so a second open of a path sees the first handle's
        // unsaved size and modification time.
        var stat = await GetEntryAsync(filePath, cancellationToken);

        if (stat is not null && stat.IsDirectory)
        {
            throw FileSystemException.IsADirectory(filePath.Value);
        }

        // Only one that would change the object behind the key is refused: truncating it or
        // writing it. Checked here rather than in the write itself, because that would mean
        // reporting `Device hardware error` for every attempt.
        if ((options.Write || options.Mode != FileOpenMode.Open)
            && (stat?.IsUnreadable == true || _storage.IsUnreadableKey(_mapper.ToFileKey(filePath))))
        {
            throw FileSystemException.Unreadable(filePath.Value);
        }

        // Open and Truncate need an existing file and CreateNew needs a missing one; every other
        // combination falls through, and a missing file is then created below.
        switch (options.Mode)
        {
            case FileOpenMode.Open or FileOpenMode.Truncate when stat is null:
                throw FileSystemException.NotFound(filePath.Value);
            case FileOpenMode.CreateNew when stat is not null:
                throw FileSystemException.AlreadyExists(filePath.Value);
        }

        if (stat is null)
        {
            // Only a file that is about to be created needs its parent checked; an existing one
            // was already found through that parent's listing or among the open files.
            await RequireDirectoryAsync(filePath.Parent, cancellationToken);
        }

        // A new file starts empty, and truncating modes empty an existing one.
        var needsEmptyFile = stat is null || options.Mode is FileOpenMode.Truncate or FileOpenMode.CreateOrTruncate;

        OpenFile? openFile;

        using (_openFilesLock.EnterScope())
        {
            // The first open of a path builds the shared OpenFile from the looked-up entry: for a
            // new path that means not stored remotely, no ETag, size 0 and the current time. A
            // later open reuses the existing instance and ignores its own lookup.
            if (!_openFiles.TryGetValue(filePath, out openFile))
            {
                openFile = new OpenFile(filePath, _mapper.ToFileKey(filePath), stat is not null, stat?.ETag, stat?.Size ?? 0, stat?.LastModified ?? Now);
                _openFiles[filePath] = openFile;
            }

            // Counted under the same lock as the lookup and before any await, so a concurrent last
            // close of the same path sees this handle and does not release the file.
            openFile.HandleCount++;
        }

        try
        {
            if (needsEmptyFile)
            {
                // Truncation runs under the file lock and zero-length content also marks the file
                // dirty; the upsert puts the new or emptied file into the parent's cached listing
                // without another list call.
                await WithFileLockAsync(openFile, () => ResizeContentAsync(openFile, 0, cancellationToken), cancellationToken);
                _listings.Upsert(filePath, ToEntry(openFile));
            }
        }
        catch
        {
            // The count taken above has to be given back or the OpenFile would stay in _openFiles
            // with no handle; if this was the only handle, releasing also uploads and closes the
            // content.
            await ReleaseFileAsync(openFile, cancellationToken);
            throw;
        }

        var handle = new FileHandle((ulong)Interlocked.Increment(ref _nextHandle));

        // Write permission is stored per handle, so a read-only handle cannot write even while
        // another handle on the same file can.
        _handles[handle.Value] = new HandleState(openFile, options.Write);

        return handle;
    }

    /// <summary>
    /// Answers from the OpenFile rather than the store, so it works for a file that has never been
    /// uploaded.
    /// </summary>
    public FileSystemEntry? GetOpenFileEntry(FileHandle handle)
        => ToEntry(GetHandle(handle).File);

    public async Task<int> ReadAsync(FileHandle handle, long offset, Memory<byte> buffer, CancellationToken cancellationToken)
    {
        var state = GetHandle(handle);
        var openFile = state.File;

        // Loads the local copy on the first use of the file; later calls reuse the same stream.
        var content = await GetContentAsync(openFile, cancellationToken);
        var total = 0;

        // Read through the shared handle rather than the stream's own lock: RandomAccess.ReadAsync
        // performs no seek, so a positional read and a concurrent append cannot disturb each other.
        while (total < buffer.Length)
        {
            var read = await RandomAccess.ReadAsync(content.SafeFileHandle, buffer[total..], offset + total, cancellationToken);

            if (read == 0)
            {
                break;
            }

            total += read;
        }

        return total;
    }

    public async Task<int> WriteAsync(FileHandle handle, long offset, ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
        // A read-only handle fails with AccessDenied before any content is downloaded.
        var state = GetWritableHandle(handle);
        var openFile = state.File;

        var content = await GetContentAsync(openFile, cancellationToken);

        // Bypasses the stream's lock so reads at other offsets proceed while a write is pending.
        await RandomAccess.WriteAsync(content.SafeFileHandle, data, offset, cancellationToken);

        // Only the first write after a clean state takes the file lock to persist the dirty flag
        // in the cache entry; later writes just move the in-memory modification time.
        if (!openFile.IsDirty)
        {
            await WithFileLockAsync(openFile, () => MarkDirtyAsync(openFile, cancellationToken), cancellationToken);
        }
        else
        {
            openFile.LastModified = Now;
        }

        // RandomAccess.WriteAsync writes the whole buffer or throws, so the full length is
        // reported; a write past the end extends the local file.
        return data.Length;
    }

    public Task SetLengthAsync(FileHandle handle, long length, CancellationToken cancellationToken)
    {
        // A negative length raises ArgumentOutOfRangeException, not a FileSystemException.
        ArgumentOutOfRangeException.ThrowIfNegative(length);

        var openFile = GetWritableHandle(handle).File;

        // Shrinking and growing both go through ResizeContentAsync, which marks the file dirty, so
        // even setting the current length leads to an upload on close.
        return WithFileLockAsync(openFile, () => ResizeContentAsync(openFile, length, cancellationToken), cancellationToken);
    }

    public Task FlushAsync(FileHandle handle, CancellationToken cancellationToken)
    {
        // Any open handle may flush, including a read-only one; a clean file or one whose content
        // was never loaded returns without a request.
        var openFile = GetHandle(handle).File;

        return WithFileLockAsync(openFile, () => UploadIfDirtyAsync(openFile, cancellationToken), cancellationToken);
    }

    public async Task CloseAsync(FileHandle handle, CancellationToken cancellationToken)
    {
        // TryRemove makes a second close of the same handle fail instead of decrementing the
        // shared handle count twice.
        if (!_handles.TryRemove(handle.Value, out var state))
        {
            throw new FileSystemException(FileSystemError.InvalidHandle, string.Format(Strings.HandleNotOpen, handle));
        }

        // The handle is already gone if the upload during release throws, so it cannot be retried
        // through it; the cache entry stays dirty for UploadPendingChangesAsync.
        await ReleaseFileAsync(state.File, cancellationToken);
    }

    public async Task CreateDirectoryAsync(string path, CancellationToken cancellationToken)
    {
        EnsureWritable();

        var directory = VirtualPath.Parse(path);

        // An existing file with the same name counts too, so a folder is never created over a
        // file.
        if (directory.IsRoot is true || await GetEntryAsync(directory, cancellationToken) is not null)
        {
            throw FileSystemException.AlreadyExists(directory.Value);
        }

        await RequireDirectoryAsync(directory.Parent, cancellationToken);
        // A name whose key the store reports as unreadable is refused before anything is written.
        RequireReadable(directory);

        // A folder is an empty object under its marker key; without it an empty folder has no key
        // and would not appear in any listing.
        await StorageCallAsync(directory, () => _storage.PutEmptyAsync(_mapper.ToDirectoryMarkerKey(directory), cancellationToken));

        // Adds the folder to its parent's cached listing and records its own listing as empty, so
        // the first lookups inside it need no list call.
        _listings.Upsert(directory, DirectoryEntry(directory));
        _listings.Set(directory, []);
    }

    public async Task DeleteFileAsync(string path, CancellationToken cancellationToken)
    {
        EnsureWritable();

        var filePath = VirtualPath.Parse(path);
        var entry = await GetEntryAsync(filePath, cancellationToken) ?? throw FileSystemException.NotFound(filePath.Value);

        if (entry.IsDirectory)
        {
            throw FileSystemException.IsADirectory(filePath.Value);
        }

        if (entry.IsUnreadable)
        {
            throw FileSystemException.Unreadable(filePath.Value);
        }

        var key = _mapper.ToFileKey(filePath);
        // ToEntry withholds the ETag of a dirty open file, so null here can also mean unsaved
        // changes to a stored object; for an open file the flag is therefore read again below
        // under its lock.
        var existsRemotely = entry.ETag is not null;

        OpenFile? openFile;

        using (_openFilesLock.EnterScope())
        {
            _openFiles.TryGetValue(filePath, out openFile);
        }

        // Serialized against writes so a write in flight cannot resurrect the object after deletion.
        if (openFile is not null)
        {
            await WithFileLockAsync(openFile, () =>
            {
                existsRemotely = openFile.ExistsRemotely;
                // Once marked deleted, UploadIfDirtyAsync skips the file, so a later flush, close
                // or disposal through a remaining handle never puts the object back.
                openFile.MarkDeleted();

                return Task.CompletedTask;
            }, cancellationToken);

            using (_openFilesLock.EnterScope())
            {
                // Removed only if the path still maps to this instance; another OpenFile may have
                // taken the path while the file lock was awaited.
                if (_openFiles.TryGetValue(filePath, out var current) && ReferenceEquals(current, openFile))
                {
                    _openFiles.Remove(filePath);
                }
            }
        }

        // A file that was never uploaded has no object, so only its cache copy and listing entry
        // go.
        if (existsRemotely)
        {
            // StorageCallAsync only wraps calls that produce a value, so calls without a result
            // return a placeholder true.
            await StorageCallAsync(filePath, async () => { await _storage.DeleteAsync(key, cancellationToken); return true; });
        }

        await _cache.RemoveAsync(key, cancellationToken);
        _listings.Remove(filePath);

        // Removing the last file would otherwise make its directory vanish with it; the path still exists.
        await KeepDirectoryAsync(filePath.Parent, cancellationToken);
    }

    public async Task DeleteDirectoryAsync(string path, CancellationToken cancellationToken)
    {
        EnsureWritable();

        var directory = VirtualPath.Parse(path);

        if (directory.IsRoot)
        {
            throw new FileSystemException(FileSystemError.AccessDenied, Strings.RootCannotBeDeleted);
        }

        await RequireDirectoryAsync(directory, cancellationToken);
        RequireReadable(directory);

        // Open files anywhere below, not only direct children, block the delete with
        // DirectoryNotEmpty.
        if (HasOpenFilesUnder(directory))
        {
            throw new FileSystemException(FileSystemError.DirectoryNotEmpty, string.Format(Strings.ContainsOpenFiles, directory));
        }

        // Dropping the cached listing makes GetChildrenAsync list the store afresh for the
        // emptiness check below.
        _listings.Invalidate(directory);

        // Checking the listing cache instead would race a paging listing and delete a non-empty folder.
        var children = await GetChildrenAsync(directory, cancellationToken);
        // Open direct children are overlaid on this result as well, so they count as content too.
        if ((children ?? throw FileSystemException.NotFound(directory.Value)).Count > 0)
        {
            throw new FileSystemException(FileSystemError.DirectoryNotEmpty, string.Format(Strings.NotEmpty, directory));
        }

        // Only the folder's own marker key is deleted, since the check above found nothing else
        // under it.
        await StorageCallAsync(directory, async () => { await _storage.DeleteAsync(_mapper.ToDirectoryMarkerKey(directory), cancellationToken); return true; });

        _listings.Remove(directory);

        // The parent may now be empty; KeepDirectoryAsync writes a marker for it when its cached
        // listing shows no entries.
        await KeepDirectoryAsync(directory.Parent, cancellationToken);
    }

    public async Task MoveAsync(string sourcePath, string destinationPath, bool replaceExisting, CancellationToken cancellationToken)
    {
        EnsureWritable();

        var source = VirtualPath.Parse(sourcePath);
        var destination = VirtualPath.Parse(destinationPath);

        if (source.IsRoot || destination.IsRoot)
        {
            throw new FileSystemException(FileSystemError.AccessDenied, Strings.RootCannotBeMoved);
        }

        // A move onto itself returns before any lookup, so it succeeds even for a path that does
        // not exist.
        if (source == destination)
        {
            return;
        }

        // A folder cannot be moved into itself. Moving one under a sibling with a longer name is fine;
        // names are not compared by prefix, which would reject that as well.
        if (destination.IsSameOrDescendantOf(source))
        {
            throw new FileSystemException(FileSystemError.InvalidPath, string.Format(Strings.CannotMoveIntoItself, source));
        }

        // The source must exist; the destination's parent must be an existing folder and neither
        // name may be unreadable.
        var sourceEntry = await GetEntryAsync(source, cancellationToken) ?? throw FileSystemException.NotFound(source.Value);

        await RequireDirectoryAsync(destination.Parent, cancellationToken);
        RequireReadable(source);
        RequireReadable(destination);

        var destinationEntry = await GetEntryAsync(destination, cancellationToken);

        if (destinationEntry is not null)
        {
            if (!replaceExisting)
            {
                throw FileSystemException.AlreadyExists(destination.Value);
            }

            // Refusing the mismatch rather than replacing it.
            switch (sourceEntry.IsDirectory, destinationEntry.IsDirectory)
            {
                case (true, false): throw FileSystemException.NotADirectory(destination.Value);
                case (false, true): throw FileSystemException.IsADirectory(destination.Value);
                // A destination folder is removed only when empty, since DeleteDirectoryAsync
                // throws DirectoryNotEmpty otherwise and the source is then left untouched.
                case (true, true): await DeleteDirectoryAsync(destination.Value, cancellationToken); break;
                // A destination file is deleted first even while open; its handles remain but it
                // is marked deleted and never uploaded again.
                default: await DeleteFileAsync(destination.Value, cancellationToken); break;
            }
        }

        if (sourceEntry.IsDirectory)
        {
            await MoveDirectoryAsync(source, destination, cancellationToken);
        }
        else
        {
            await MoveFileAsync(source, destination, sourceEntry, cancellationToken);
        }

        // Moving the last entry out of a folder would leave it with no key at all;
        // KeepDirectoryAsync restores a marker for it.
        await KeepDirectoryAsync(source.Parent, cancellationToken);
    }

    /// <summary>The key's own access control.</summary>
    public async Task<ObjectAccessControl> GetAccessControlAsync(string path, CancellationToken cancellationToken)
    {
        // Only a stored object has access control, so an open file that was never uploaded is
        // refused.
        var filePath = await RequireUploadedFileAsync(path, cancellationToken);
        return await StorageCallAsync(filePath, () => _storage.GetAccessControlAsync(_mapper.ToFileKey(filePath), cancellationToken));
    }

    public async Task SetAccessControlAsync(string path, ObjectAccessControl accessControl, CancellationToken cancellationToken)
    {
        EnsureWritable();

        var filePath = await RequireUploadedFileAsync(path, cancellationToken);

        await StorageCallAsync(filePath, async ()
            => { await _storage.SetAccessControlAsync(_mapper.ToFileKey(filePath), accessControl, cancellationToken); return true; });
    }

    public async Task<int> ReadRangeAsync(string path, long offset, Memory<byte> buffer, CancellationToken cancellationToken)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(offset);

        var filePath = await RequireUploadedFileAsync(path, cancellationToken);
        // Reads the stored object, not the local copy, so bytes written through an open handle and
        // not yet uploaded are not returned.
        return await StorageCallAsync(filePath, () => _storage.ReadRangeAsync(_mapper.ToFileKey(filePath), offset, buffer, cancellationToken));
    }

    /// <inheritdoc />
    /// <remarks>Only for a file that was actually uploaded; a draft has no stored metadata yet.</remarks>
    public async Task<IReadOnlyDictionary<string, string>> GetMetadataAsync(string path, CancellationToken cancellationToken)
    {
        var filePath = await RequireUploadedFileAsync(path, cancellationToken);
        return await StorageCallAsync(filePath, () => _storage.GetMetadataAsync(_mapper.ToFileKey(filePath), cancellationToken));
    }

    /// <remarks>
    /// Replaces the whole map, so what is shown in the dialog is the complete set. The keys are checked
    /// before the request.
    /// </remarks>
    public async Task SetMetadataAsync(string path, IReadOnlyDictionary<string, string> metadata, CancellationToken cancellationToken)
    {
        EnsureWritable();

        IReadOnlyDictionary<string, string> normalized;

        try
        {
            // Normalization runs before the path lookup, so invalid keys fail without any request;
            // its ArgumentException becomes NotSupported with the same message.
            normalized = ObjectMetadata.Normalize(metadata);
        }
        catch (ArgumentException exception)
        {
            throw new FileSystemException(FileSystemError.NotSupported, exception.Message, exception);
        }

        var filePath = await RequireUploadedFileAsync(path, cancellationToken);

        await StorageCallAsync(filePath, async ()
            => { await _storage.SetMetadataAsync(_mapper.ToFileKey(filePath), normalized, cancellationToken); return true; });
    }

    public async Task<ShareLink> CreateShareLinkAsync(string path, ShareLinkRequest request, CancellationToken cancellationToken)
    {
        // The lifetime is checked before any permission or path check, so a bad lifetime is
        // reported even on a read-only volume.
        var lifetimeProblem = ShareLinks.ValidateLifetime(request.Lifetime);

        if (lifetimeProblem is not null)
        {
            throw new FileSystemException(FileSystemError.NotSupported, lifetimeProblem);
        }

        VirtualPath filePath;

        if (request.Kind is ShareLinkKind.Upload)
        {
            EnsureWritable();

            filePath = VirtualPath.Parse(path);

            if (filePath.IsRoot)
            {
                // An upload link names the object it creates, and the root has no name.
                throw new FileSystemException(FileSystemError.NotSupported, Strings.UploadLinkNeedsName);
            }

            // The parent must be an existing folder, while the target itself need not exist.
            await RequireDirectoryAsync(filePath.Parent, cancellationToken);

            // A path with no key behind it is also the valid target, so only an explicit folder is refused.
            var existing = await GetEntryAsync(filePath, cancellationToken);

            if (existing is not null && existing.IsDirectory)
            {
                throw new FileSystemException(FileSystemError.AccessDenied, string.Format(Strings.UploadTargetIsFolder, filePath));
            }
        }
        else
        {
            // Downloading is allowed on a read-only volume, so only an upload link lands behind the guard.
            filePath = await RequireUploadedFileAsync(path, cancellationToken);
        }

        // The expiry is computed once and both passed to the storage call and returned with the
        // link, so the two agree: a one-hour lifetime requested at time T expires at T plus one
        // hour.
        var expiresAt = _timeProvider.GetUtcNow() + request.Lifetime;

        var link = await StorageCallAsync(filePath,
            () => _storage.CreatePresignedUrlAsync(_mapper.ToFileKey(filePath), request, expiresAt, cancellationToken));

        return new ShareLink(link, expiresAt);
    }

    /// <remarks>Bucket-wide: the storage has one setting, so the path only picks the client.</remarks>
    public Task<BucketVersioning> GetVersioningAsync(string path, CancellationToken cancellationToken)
        => StorageCallAsync(VirtualPath.Parse(path), () => _storage.GetVersioningAsync(cancellationToken));

    public async Task SetVersioningAsync(string path, bool enabled, CancellationToken cancellationToken)
    {
        EnsureWritable();

        // StorageCallAsync uses the path only in its error messages.
        await StorageCallAsync(VirtualPath.Parse(path), async ()
            => { await _storage.SetVersioningAsync(enabled, cancellationToken); return true; });
    }

    /// <summary>Whole bucket, so the path only picks a client.</summary>
    public async Task SetNoncurrentVersionExpirationAsync(string path, int? days, CancellationToken cancellationToken)
    {
        EnsureWritable();

        // Null skips the range check and is passed on unchanged; otherwise 1 and 3650 are accepted
        // while 0 and 3651 are refused.
        if (days is { } value and not (>= 1 and <= 3650))
        {
            throw new FileSystemException(FileSystemError.NotSupported, string.Format(Strings.ExpirationDaysOutOfRange, 1, 3650));
        }

        await StorageCallAsync(VirtualPath.Parse(path), async ()
            => { await _storage.SetNoncurrentVersionExpirationAsync(days, cancellationToken); return true; });
    }

    public async Task<ObjectVersionPage> ListVersionsAsync(string path, VersionPageToken? token, CancellationToken cancellationToken)
    {
        // The root is rejected as a directory, since only a file key has versions here.
        var filePath = ParseFilePath(path);
        var key = _mapper.ToFileKey(filePath);

        // Listed with the key itself as prefix and no delimiter, so other keys starting with it,
        // such as a.txt.bak for a.txt, also come back and are filtered out below.
        var listing = await StorageCallAsync(filePath, ()
            => _storage.ListVersionsAsync(key, delimiter: null, token, cancellationToken));

        var versions = listing.Versions
            .Where(version => version.Key == key)
            .Select(version => new ObjectVersion(
                filePath.Value, version.VersionId, version.IsLatest, version.IsDeleteMarker,
                version.Size, version.LastModified, version.ETag))
            .ToList();

        // Once the listing has moved on to another key, this key's versions are complete.
        var otherKeys = listing.Versions.Any(version => version.Key != key);

        // Example: asking for docs/a, a page that ends with versions of docs/a2 returns no token,
        // and the caller stops paging.
        return new ObjectVersionPage(versions, otherKeys ? null : listing.NextToken);
    }

    public async Task<IReadOnlyList<FileSystemEntry>> ListDeletedAsync(string directory, CancellationToken cancellationToken)
    {
        var folder = VirtualPath.Parse(directory);
        await RequireDirectoryAsync(folder, cancellationToken);

        // Current children include open files, so a deleted key that has since been recreated or
        // reopened is not reported as deleted.
        var current = await GetChildrenAsync(folder, cancellationToken)
            ?? throw FileSystemException.NotFound(folder.Value);

        var prefix = _mapper.ToDirectoryPrefix(folder);

        // A folder removed while its files stay behind is a common prefix only: no key in it carries a marker.
        var deletedFolders = new HashSet<string>(StringComparer.Ordinal);

        // Newest version first, so a marker ends the key.
        var deletedFiles = new Dictionary<string, DeletedFile>(StringComparer.Ordinal);
        // Shared across pages, because only the first version met for a key is its newest one.
        var seenKeys = new HashSet<string>(StringComparer.Ordinal);

        VersionPageToken? token = null;

        do
        {
            var pageToken = token;

            var listing = await StorageCallAsync(folder, ()
                => _storage.ListVersionsAsync(prefix, delimiter: '/'.ToString(), pageToken, cancellationToken));

            foreach (var commonPrefix in listing.CommonPrefixes)
            {
                // ChildName answers null for a prefix that is not a direct child name; those are
                // skipped.
                var name = ObjectKeyMapper.ChildName(prefix, commonPrefix);

                if (name is not null && !current.ContainsKey(name))
                {
                    // Any first-level prefix with versions but no current entry counts as deleted,
                    // whether or not its keys carry markers.
                    deletedFolders.Add(name);
                }
            }

            foreach (var version in listing.Versions)
            {
                // The folder's own marker key is not one of its children.
                if (version.Key == prefix)
                {
                    continue;
                }

                var name = ObjectKeyMapper.ChildName(prefix, version.Key);

                if (name is null)
                {
                    continue;
                }

                // Only the newest version of a key decides whether it was deleted.
                if (seenKeys.Add(version.Key) && version.IsDeleteMarker && !current.ContainsKey(name))
                {
                    deletedFiles[version.Key] = new DeletedFile(name, version.LastModified);
                }
                else if (!version.IsDeleteMarker && deletedFiles.TryGetValue(version.Key, out var file) && file.Size is null)
                {
                    // The newest version behind the marker gives the size; with no such version there is nothing to restore.
                    file.Size = version.Size;
                }
            }

            token = listing.NextToken;
        }
        while (token is not null);

        // A key that was versioned in a folder since removed appears on both levels; the folder shows once.
        var entries = deletedFolders
            .Select(name => folder.Combine(name))
            .Select(path => new FileSystemEntry(path.Value, path.Name, IsDirectory: true, Size: 0, default, ETag: null))
            .ToList();

        entries.AddRange(deletedFiles.Values
            .Where(file => file.Size is not null && !deletedFolders.Contains(file.Name))
            .Select(file => new FileSystemEntry(folder.Combine(file.Name).Value, file.Name, IsDirectory: false, file.Size!.Value, file.DeletedAt, ETag: null)));

        // Folders and files are sorted together by ordinal name.
        return entries.OrderBy(entry => entry.Name, StringComparer.Ordinal).ToList();
    }

    public async Task DownloadVersionAsync(string path, string versionId, string localPath, CancellationToken cancellationToken)
    {
        var filePath = ParseFilePath(path);
        // The download goes to a ".part" sibling and is moved over localPath only when complete;
        // the finally removes a partial file after a failure and does nothing after a successful
        // move, as File.Delete ignores a missing file.
        var temporaryPath = localPath + ".part";

        try
        {
            await StorageCallAsync(filePath, () => _storage.DownloadVersionAsync(_mapper.ToFileKey(filePath), versionId, temporaryPath, cancellationToken));
            File.Move(temporaryPath, localPath, overwrite: true);
        }
        finally
        {
            File.Delete(temporaryPath);
        }
    }

    public async Task<FileSystemEntry> UploadFileAsync(string localPath, string path, IProgress<long>? progress, CancellationToken cancellationToken)
    {
        EnsureWritable();

        // An open path is refused, since the open file's local content could later be uploaded
        // over the new object.
        var filePath = RequireClosedFile(path);
        var key = _mapper.ToFileKey(filePath);

        var existing = await GetEntryAsync(filePath, cancellationToken);

        if (existing?.IsDirectory == true)
        {
            throw FileSystemException.IsADirectory(filePath.Value);
        }

        // An unreadable key is not replaced, as in a write through the drive.
        if (existing?.IsUnreadable == true || _storage.IsUnreadableKey(key))
        {
            throw FileSystemException.Unreadable(filePath.Value);
        }

        // A parent folder may have been created in the storage since this directory was listed.
        await RequireDirectoryAsync(filePath.Parent, cancellationToken);

        var info = await StorageCallAsync(filePath, () => _storage.UploadAsync(key, localPath, cancellationToken));

        // Built from the upload result, so the cached listing shows the stored size, time and ETag
        // at once.
        var entry = new FileSystemEntry(filePath.Value, filePath.Name, IsDirectory: false, info.Size, info.LastModified, info.ETag);

        _listings.Upsert(filePath, entry);
        // Progress is reported once, with the full size, after the upload has finished.
        progress?.Report(info.Size);

        return entry;
    }

    public async Task DownloadFileAsync(string path, string localPath, IProgress<long>? progress, CancellationToken cancellationToken)
    {
        var filePath = RequireClosedFile(path);

        var entry = await GetEntryAsync(filePath, cancellationToken) ?? throw FileSystemException.NotFound(filePath.Value);

        if (entry.IsDirectory)
        {
            throw FileSystemException.IsADirectory(filePath.Value);
        }

        if (entry.IsUnreadable)
        {
            throw FileSystemException.Unreadable(filePath.Value);
        }

        // Unlike DownloadVersionAsync, this writes to localPath directly.
        var info = await StorageCallAsync(filePath, () => _storage.DownloadAsync(_mapper.ToFileKey(filePath), localPath, cancellationToken));

        progress?.Report(info.Size);
    }

    /// <summary>
    /// A file written as a single upload carries the MD5 of its bytes as its ETag, and the listing is the
    /// digest already: nothing is read or computed. Multipart uploads (and missing entries) yield null,
    /// and encrypted stores too, since their ETags cover ciphertext recipients cannot reproduce.
    /// </summary>
    public async Task<ContentChecksum?> GetChecksumAsync(string path, CancellationToken cancellationToken)
    {
        // Encrypted stores answer null before any lookup.
        if (_storage.IsEncrypted)
        {
            return null;
        }

        var entry = await GetEntryAsync(ParseFilePath(path), cancellationToken);
        // ETags are compared without their surrounding quotes.
        var value = entry?.ETag?.Trim('"');

        // A multipart ETag is 32 hex digits, a dash and a part count, so one ending in "-2" is 34
        // characters long and fails the length check; uppercase digits are lowered in the result.
        return entry is { IsDirectory: false } && value is { Length: 32 } && value.All(char.IsAsciiHexDigit)
            ? new ContentChecksum("md5", value.ToLowerInvariant())
            : null;
    }

    public async Task RestoreVersionAsync(string path, string versionId, CancellationToken cancellationToken)
    {
        EnsureWritable();

        // An open file is refused, since its local content could be uploaded over the restored
        // version.
        var filePath = RequireClosedFile(path);

        await StorageCallAsync(filePath, () => _storage.RestoreVersionAsync(_mapper.ToFileKey(filePath), versionId, cancellationToken));

        // Its size and modification time change.
        InvalidateAncestors(filePath);
    }

    public async Task<int> RestoreDeletedAsync(string path, bool isDirectory, IProgress<int>? progress, CancellationToken cancellationToken)
    {
        EnsureWritable();

        // A file target must parse as a non-root path that is not open; a folder target only has
        // to parse.
        var target = isDirectory ? VirtualPath.Parse(path) : RequireClosedFile(path);
        // For a folder the prefix matches every key below it; for a file it is the exact key, and
        // longer keys that share it are skipped below.
        var prefix = isDirectory ? _mapper.ToDirectoryPrefix(target) : _mapper.ToFileKey(target);

        // What a deletion adds are markers. Removing just those settles the file. Under a folder a key's
        // markers are masked by its newer versions; one on top is what left the folder there.
        var markers = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        // currentKey and onTop survive between pages, so a key whose versions span a page boundary
        // keeps its run of markers.
        string? currentKey = null;
        var onTop = false;

        VersionPageToken? token = null;

        do
        {
            var pageToken = token;

            // No delimiter: restoring under a folder needs each marker's own key, not the rolled-up prefix.
            var listing = await StorageCallAsync(target, () => _storage.ListVersionsAsync(prefix, delimiter: null, pageToken, cancellationToken));

            foreach (var version in listing.Versions)
            {
                if (!isDirectory && version.Key != prefix)
                {
                    continue;
                }

                // Versions of one key arrive newest first; reaching a new key starts a new run at
                // its top.
                if (version.Key != currentKey)
                {
                    currentKey = version.Key;
                    onTop = true;
                }

                // Only the unbroken run of markers at the top of a key is collected. Example:
                // marker m2, marker m1, version v1 collects m2 and m1; version v2 followed by
                // marker m1 collects nothing, since v2 is live.
                if (onTop && version.IsDeleteMarker)
                {
                    if (!markers.TryGetValue(version.Key, out var versionIds))
                    {
                        markers[version.Key] = versionIds = [];
                    }

                    versionIds.Add(version.VersionId);
                }
                else
                {
                    onTop = false;
                }
            }

            // A single file is done once the listing has moved past its key.
            token = isDirectory || !listing.Versions.Any(version => version.Key != prefix) ? listing.NextToken : null;
        }
        while (token is not null);

        var restored = 0;

        // Keys run in parallel, up to MoveParallelism at once, while the markers of one key are
        // deleted in order within a single task.
        await Parallel.ForEachAsync(markers, new ParallelOptions { MaxDegreeOfParallelism = MoveParallelism, CancellationToken = cancellationToken },
            async (pair, cancellation) =>
            {
                foreach (var versionId in pair.Value)
                {
                    await StorageCallAsync(target, async () => { await _storage.DeleteVersionAsync(pair.Key, versionId, cancellation); return true; });
                }

                // Counts keys rather than markers; tasks run concurrently, so the reported counts
                // may arrive out of order.
                var count = Interlocked.Increment(ref restored);
                progress?.Report(count);
            });

        // Restored keys can bring back files and folders anywhere below the target, so the whole
        // subtree and every ancestor listing are dropped.
        _listings.InvalidateTree(target);
        InvalidateAncestors(target);

        return restored;
    }

    public async Task DeleteVersionAsync(string path, string versionId, CancellationToken cancellationToken)
    {
        EnsureWritable();

        var filePath = RequireClosedFile(path);

        // Deleting a delete marker makes the key live again; a superseded version takes nothing else with it.
        await StorageCallAsync(filePath, async () => { await _storage.DeleteVersionAsync(_mapper.ToFileKey(filePath), versionId, cancellationToken); return true; });

        // Deleting a version can change the live object or bring the key back, so listings from
        // the parent up to the root are dropped.
        InvalidateAncestors(filePath);
    }

    public async Task<int> UploadPendingChangesAsync(CancellationToken cancellationToken)
    {
        // A read-only volume uploads nothing and leaves dirty entries for a writable mount.
        if (IsReadOnly)
        {
            return 0;
        }

        var uploaded = 0;

        foreach (var entry in await _cache.GetDirtyAsync(cancellationToken))
        {
            var path = _mapper.FromKey(entry.ObjectKey);

            // Keys that map to no path, the root and files still open are skipped; open files are
            // uploaded by their own flush or close.
            if (path is null || path.Value.IsRoot || IsOpen(path.Value))
            {
                continue;
            }

            try
            {
                // Called directly rather than through StorageCallAsync, so failures arrive as raw
                // exceptions and are caught below.
                var info = await _storage.UploadAsync(entry.ObjectKey, _cache.GetContentPath(entry), cancellationToken);

                // The cache entry is marked clean only after a successful upload, so a failed key
                // stays dirty.
                entry.ETag = info.ETag;
                entry.Size = info.Size;
                entry.LastModified = info.LastModified;
                entry.IsDirty = false;

                await _cache.UpdateAsync(entry, cancellationToken);
                // The parent's listing is dropped so the new size and ETag show on the next
                // lookup.
                _listings.Invalidate(path.Value.Parent);
                uploaded++;
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // Stays dirty so the next mount retries it; aborting here would strand the rest too.
                _logger.LogWarning(exception, "Pending upload of {Key} failed; it will be retried next time.", entry.ObjectKey);
            }
        }

        return uploaded;
    }

    public async ValueTask DisposeAsync()
    {
        List<OpenFile> files;

        // The open files are taken and cleared under the lock, so lookups during disposal no
        // longer see them.
        using (_openFilesLock.EnterScope())
        {
            files = [.. _openFiles.Values];
            _openFiles.Clear();
        }

        foreach (var file in files)
        {
            try
            {
                // No cancellation: nothing is left to cancel on release, and the unflushed changes
                // should still be saved.
                await WithFileLockAsync(file, () => UploadIfDirtyAsync(file, CancellationToken.None), CancellationToken.None);
            }
            catch (Exception exception)
            {
                // The change stays in the cache and is retried on the next mount.
                _logger.LogError(exception, "Uploading {Path} while closing the file system failed; the change stays in the cache.", file.Path);
            }
            finally
            {
                // The content stream is closed whether or not the upload succeeded.
                await DisposeContentAsync(file);
            }
        }

        // Cleared only after the files are released; any later call with one of these handles
        // reports InvalidHandle.
        _handles.Clear();
        _storage.Dispose();

        // Runs after the dirty open files had their chance to upload, and a failure here is only
        // logged.
        if (_clearCacheOnDispose)
        {
            try
            {
                await _cache.ClearCleanAsync(CancellationToken.None);
            }
            catch (Exception exception)
            {
                // Ejecting already finished.
                _logger.LogWarning(exception, "Clearing the content cache failed.");
            }
        }
    }

    private DateTimeOffset Now => _timeProvider.GetUtcNow();

    private async IAsyncEnumerable<FileSystemEntry> SearchByPrefixAsync(
        string directory, string prefix, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var root = VirtualPath.Parse(directory);

        await RequireDirectoryAsync(root, cancellationToken);

        prefix = SearchPrefix.Normalize(prefix);

        // Directory prefix plus search text with no delimiter returns keys at any depth whose path
        // below the directory starts with the text: for folder docs and text re, docs/report.txt
        // and docs/reports/q1.txt match while docs/old/re.txt does not.
        var keyPrefix = _mapper.ToDirectoryPrefix(root) + prefix;
        var seen = new HashSet<string>(StringComparer.Ordinal);

        string? continuationToken = null;

        do
        {
            var token = continuationToken;
            var listing = await StorageCallAsync(root, () => _storage.ListAsync(keyPrefix, null, token, cancellationToken));

            foreach (var item in listing.Objects)
            {
                // Folder marker keys are skipped; the search yields files only.
                if (item.Key.EndsWith('/'))
                {
                    continue;
                }

                // Keys that map to no path or to the root, or whose path form differs from the key
                // text after the root prefix, are skipped; the seen set also drops a path already
                // yielded.
                if (_mapper.FromKey(item.Key) is not { } filePath
                    || filePath.IsRoot
                    || filePath.Relative != item.Key[_mapper.RootPrefix.Length..]
                    || !seen.Add(filePath.Value))
                {
                    continue;
                }

                // Entries are yielded page by page while listing continues, so a caller sees
                // results before the last page arrives.
                yield return new FileSystemEntry(filePath.Value, filePath.Name, IsDirectory: false, item.Size, item.LastModified, item.ETag)
                {
                    IsUnreadable = _storage.IsUnreadableKey(item.Key),
                };
            }

            continuationToken = listing.NextContinuationToken;
        }
        while (continuationToken is not null);

        // Files still open are not in the storage yet.
        List<FileSystemEntry> openEntries;

        using (_openFilesLock.EnterScope())
        {
            // Adds open files below the root that are not deleted, were not already listed and
            // whose key starts with the search prefix.
            openEntries = _openFiles.Values
                .Where(file => !file.IsDeleted
                    && file.Path.IsSameOrDescendantOf(root)
                    && !seen.Contains(file.Path.Value)
                    && _mapper.ToFileKey(file.Path).StartsWith(keyPrefix, StringComparison.Ordinal))
                .Select(ToEntry)
                .ToList();
        }

        // Yielded only after the lock is released, so the caller's code never runs while holding
        // _openFilesLock.
        foreach (var entry in openEntries)
        {
            yield return entry;
        }
    }

    private async Task<T> StorageCallAsync<T>(VirtualPath path, Func<Task<T>> call)
    {
        try
        {
            // The catch clauses are tried in order: missing objects, unsupported requests and
            // denied access get their own errors before the general case.
            return await call();
        }
        catch (ObjectNotFoundException)
        {
            throw FileSystemException.NotFound(path.Value);
        }
        catch (Exception exception) when (exception is NotSupportedException or AccessControlNotSupportedException)
        {
            // A server that cannot express what was asked is a request it cannot carry out.
            throw new FileSystemException(FileSystemError.NotSupported, exception.Message, exception);
        }
        catch (UnauthorizedAccessException exception)
        {
            throw new FileSystemException(FileSystemError.AccessDenied, string.Format(Strings.AccessToPathDenied, path, exception.Message), exception);
        }
        catch (Exception exception) when (exception is not OperationCanceledException and not FileSystemException)
        {
            _logger.LogDebug(exception, "Storage request for {Path} failed.", path);

            throw new FileSystemException(FileSystemError.IoError, string.Format(Strings.StorageRequestFailed, path, exception.Message), exception);
        }
    }

    private async Task<VirtualPath> RequireUploadedFileAsync(string path, CancellationToken cancellationToken)
    {
        var filePath = VirtualPath.Parse(path);
        // Must exist and be a file; folders have no properties here.
        var entry = await GetEntryAsync(filePath, cancellationToken) ?? throw FileSystemException.NotFound(filePath.Value);

        if (entry.IsDirectory)
        {
            throw new FileSystemException(FileSystemError.NotSupported, string.Format(Strings.FolderHasNoProperties, filePath));
        }

        OpenFile? openFile;

        using (_openFilesLock.EnterScope())
        {
            _openFiles.TryGetValue(filePath, out openFile);
        }

        // A closed file found in a listing is taken as stored; only an open file that was never
        // uploaded is refused.
        if (openFile is not null && !openFile.ExistsRemotely)
        {
            throw new FileSystemException(FileSystemError.NotSupported, string.Format(Strings.NotUploadedYet, filePath));
        }

        return filePath;
    }

    // -- Lookups ----------------------------------------------------------------------------

    private async Task<FileSystemEntry?> GetEntryAsync(VirtualPath path, CancellationToken cancellationToken)
    {
        // The root is synthesized and never looked up in the store.
        if (path.IsRoot)
        {
            return DirectoryEntry(path);
        }

        // The cache still represents the open file and has not been flushed yet.
        using (_openFilesLock.EnterScope())
        {
            // An open file wins over any listing, since its unsaved state is newer than the
            // store's.
            if (_openFiles.TryGetValue(path, out var openFile))
            {
                return ToEntry(openFile);
            }
        }

        // Listed rather than probed with a Head request per name. `null` means the parent is not a directory.
        var siblings = await GetChildrenAsync(path.Parent, cancellationToken);

        // A cold lookup of /a/b/c checks /a/b through the listing of /a, which checks /a through
        // the root's listing, so up to three list calls, each cached afterwards.
        return siblings is not null && siblings.TryGetValue(path.Name, out var entry) ? entry : null;
    }

    /// <remarks>Null when the path is not a directory, kept apart from an empty result.</remarks>
    private async Task<IReadOnlyDictionary<string, FileSystemEntry>?> GetChildrenAsync(VirtualPath directory, CancellationToken cancellationToken)
    {
        Dictionary<string, FileSystemEntry> children;

        // Re-listing on every lookup would cost a request per Explorer call, so a listing is kept for a short time.
        if (_listings.TryGet(directory, out var cached))
        {
            // Copied so the open-file overlay below never alters the cached listing.
            children = new Dictionary<string, FileSystemEntry>(cached, StringComparer.Ordinal);
        }
        else
        {
            // A missing folder and an empty one list the same, so the directory is confirmed
            // through its parent first; a file or missing path gives null.
            if (!directory.IsRoot && (await GetEntryAsync(directory, cancellationToken))?.IsDirectory != true)
            {
                return null;
            }

            children = await FetchChildrenAsync(directory, cancellationToken);

            // Cached without the overlay, which is applied again on every call.
            _listings.Set(directory, children.Values);
        }

        // Files still open are overlaid rather than expected to be in the listing: the store does not know
        // them yet.
        using (_openFilesLock.EnterScope())
        {
            foreach (var openFile in _openFiles.Values)
            {
                // Only direct children that are not deleted are overlaid, and an open file
                // replaces a listed entry of the same name.
                if (openFile.Path.Parent == directory && !openFile.IsDeleted)
                {
                    children[openFile.Path.Name] = ToEntry(openFile);
                }
            }
        }

        return children;
    }

    private async Task<Dictionary<string, FileSystemEntry>> FetchChildrenAsync(VirtualPath directory, CancellationToken cancellationToken)
    {
        var prefix = _mapper.ToDirectoryPrefix(directory);
        var children = new Dictionary<string, FileSystemEntry>(StringComparer.Ordinal);

        string? continuationToken = null;

        do
        {
            var token = continuationToken;
            // The "/" delimiter rolls every deeper key into a common prefix, so one page holds
            // each child folder once.
            var listing = await StorageCallAsync(directory, () => _storage.ListAsync(prefix, '/'.ToString(), token, cancellationToken));

            foreach (var commonPrefix in listing.CommonPrefixes)
            {
                var name = ObjectKeyMapper.ChildName(prefix, commonPrefix);

                if (name is not null)
                {
                    // Common prefixes are handled before the page's objects.
                    children[name] = DirectoryEntry(directory.Combine(name)) with { IsUnreadable = _storage.IsUnreadableKey(commonPrefix) };
                }
            }

            foreach (var item in listing.Objects)
            {
                // The folder's own marker is not a child.
                if (item.Key == prefix)
                {
                    continue;
                }

                var name = ObjectKeyMapper.ChildName(prefix, item.Key);

                if (name is null)
                {
                    continue;
                }

                // A key ending in '/' is a subfolder's marker.
                if (item.Key.EndsWith('/'))
                {
                    children[name] = DirectoryEntry(directory.Combine(name)) with { IsUnreadable = _storage.IsUnreadableKey(item.Key) };
                }
                else if (children.TryGetValue(name, out var existing) && existing.IsDirectory)
                {
                    _logger.LogDebug("Object {Key} is hidden by a directory with the same name.", item.Key);
                }
                else
                {
                    var childPath = directory.Combine(name);

                    children[name] = new FileSystemEntry(childPath.Value, name, IsDirectory: false, item.Size, item.LastModified, item.ETag)
                    {
                        IsUnreadable = _storage.IsUnreadableKey(item.Key),
                    };
                }
            }

            continuationToken = listing.NextContinuationToken;
        }
        while (continuationToken is not null);

        return children;
    }

    private static VirtualPath ParseFilePath(string path)
    {
        var filePath = VirtualPath.Parse(path);

        // The root is always a directory, so it can never stand for a file.
        if (filePath.IsRoot)
        {
            throw FileSystemException.IsADirectory(filePath.Value);
        }

        return filePath;
    }

    private VirtualPath RequireClosedFile(string path)
    {
        var filePath = ParseFilePath(path);

        // Operations that replace or read the stored object directly refuse an open path, since
        // its local content may later be uploaded over the result.
        if (IsOpen(filePath))
        {
            throw new FileSystemException(FileSystemError.AccessDenied, string.Format(Strings.FileIsOpen, filePath));
        }

        return filePath;
    }

    private void InvalidateAncestors(VirtualPath path)
    {
        // Example: /a/b/c.txt drops /a/b, then /a, then the root, which is included before the
        // loop stops.
        var directory = path.Parent;

        while (true)
        {
            _listings.Invalidate(directory);

            if (directory.IsRoot)
            {
                break;
            }

            directory = directory.Parent;
        }
    }

    private async Task RequireDirectoryAsync(VirtualPath directory, CancellationToken cancellationToken)
    {
        // A missing path gives NotFound and a file gives NotADirectory.
        var entry = await GetEntryAsync(directory, cancellationToken) ?? throw FileSystemException.NotFound(directory.Value);

        if (!entry.IsDirectory)
        {
            throw FileSystemException.NotADirectory(directory.Value);
        }
    }

    /// <summary>Leaves a marker in a directory whose last entry is gone, so the directory stays.</summary>
    private async Task KeepDirectoryAsync(VirtualPath directory, CancellationToken cancellationToken)
    {
        // Acts only when the folder's listing is cached and empty; with no cached listing the
        // folder is left alone. Open files below count as content because the listing does not
        // include them.
        if (directory.IsRoot || !_listings.TryGet(directory, out var children) || children.Count > 0 || HasOpenFilesUnder(directory))
        {
            return;
        }

        try
        {
            // Not wrapped in StorageCallAsync; a failure other than cancellation is logged and
            // swallowed, so the delete or move before it still counts as done.
            await _storage.PutEmptyAsync(_mapper.ToDirectoryMarkerKey(directory), cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(exception, "Could not keep the empty directory {Path}.", directory);
        }
    }

    private async Task MoveFileAsync(VirtualPath source, VirtualPath destination, FileSystemEntry sourceEntry, CancellationToken cancellationToken)
    {
        var sourceKey = _mapper.ToFileKey(source);
        var destinationKey = _mapper.ToFileKey(destination);

        OpenFile? openFile;

        using (_openFilesLock.EnterScope())
        {
            _openFiles.TryGetValue(source, out openFile);
        }

        if (openFile is null)
        {
            // A closed file is copied and deleted in the store, its cache entry renamed, and its
            // listing entry moved keeping the old size and ETag.
            await CopyThenDeleteAsync(source, sourceKey, destinationKey, cancellationToken);
            await _cache.RenameAsync(sourceKey, destinationKey, cancellationToken);

            _listings.Remove(source);
            _listings.Upsert(destination, sourceEntry with { Path = destination.Value, Name = destination.Name });
            return;
        }

        await WithFileLockAsync(openFile, async () =>
        {
            // A clean stored file is copied on the server, so nothing is uploaded.
            if (openFile.ExistsRemotely && !openFile.IsDirty)
            {
                await CopyThenDeleteAsync(source, sourceKey, destinationKey, cancellationToken);
            }
            else if (openFile.ExistsRemotely)
            {
                // The changed content is uploaded under the new key; the old object only has to go.
                await StorageCallAsync(source, async () => { await _storage.DeleteAsync(sourceKey, cancellationToken); return true; });
                // The changed content is uploaded under the new key on flush or close; a file that
                // was never stored takes neither branch and only its local copy is renamed.
                openFile.ExistsRemotely = false;
            }

            await _cache.RenameAsync(sourceKey, destinationKey, cancellationToken);

            // The mapping and the OpenFile's own path and key change together under
            // _openFilesLock, so no lookup sees the file at both paths or at neither.
            using (_openFilesLock.EnterScope())
            {
                _openFiles.Remove(source);
                _openFiles[destination] = openFile;
                openFile.MoveTo(destination, destinationKey);
            }
        }, cancellationToken);

        _listings.Remove(source);
        _listings.Upsert(destination, ToEntry(openFile));
    }

    private async Task MoveDirectoryAsync(VirtualPath source, VirtualPath destination, CancellationToken cancellationToken)
    {
        if (HasOpenFilesUnder(source))
        {
            // Reports AccessDenied here, while DeleteDirectoryAsync reports DirectoryNotEmpty for
            // the same situation.
            throw new FileSystemException(FileSystemError.AccessDenied, string.Format(Strings.ContainsOpenFiles, source));
        }

        var sourcePrefix = _mapper.ToDirectoryPrefix(source);
        var destinationPrefix = _mapper.ToDirectoryPrefix(destination);
        var keys = new List<string>();

        string? continuationToken = null;

        do
        {
            var token = continuationToken;
            // No delimiter, so every key at any depth comes back, including the folder's own
            // marker.
            var listing = await StorageCallAsync(source, () => _storage.ListAsync(sourcePrefix, null, token, cancellationToken));

            keys.AddRange(listing.Objects.Select(item => item.Key));
            continuationToken = listing.NextContinuationToken;
        }
        while (continuationToken is not null);

        var parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = MoveParallelism, CancellationToken = cancellationToken };

        // Every copy finishes before any delete; if one fails, Parallel.ForEachAsync throws and
        // the source stays whole, though copies already made remain at the destination.
        await Parallel.ForEachAsync(keys, parallelOptions, async (key, token) =>
        {
            await StorageCallAsync(source, async () =>
            {
                await _storage.CopyAsync(key, destinationPrefix + key[sourcePrefix.Length..], token);
                return true;
            });
        });

        // The destination keeps the folder even when the source had no marker of its own.
        if (!keys.Contains(sourcePrefix))
        {
            await StorageCallAsync(destination, () => _storage.PutEmptyAsync(destinationPrefix, cancellationToken));
        }

        await Parallel.ForEachAsync(keys, parallelOptions, async (key, token) =>
        {
            await StorageCallAsync(source, async () =>
            {
                await _storage.DeleteAsync(key, token);
                return true;
            });
        });

        // Cache entries are renamed one at a time, only after the store has settled.
        foreach (var key in keys)
        {
            await _cache.RenameAsync(key, destinationPrefix + key[sourcePrefix.Length..], cancellationToken);
        }

        _listings.Remove(source);
        _listings.InvalidateTree(destination);
        _listings.Upsert(destination, DirectoryEntry(destination));
    }

    private async Task CopyThenDeleteAsync(VirtualPath source, string sourceKey, string destinationKey, CancellationToken cancellationToken)
    {
        // The delete runs only after the copy succeeded, and either failure is reported against
        // the source path.
        await StorageCallAsync(source, async () =>
        {
            await _storage.CopyAsync(sourceKey, destinationKey, cancellationToken);
            await _storage.DeleteAsync(sourceKey, cancellationToken);
            return true;
        });
    }

    // -- Content ----------------------------------------------------------------------------

    private async Task<FileStream> GetContentAsync(OpenFile openFile, CancellationToken cancellationToken)
    {
        // Fast path without the lock; EnsureContentAsync checks again under it, so two concurrent
        // first reads do not both load the content.
        var content = openFile.Content;

        if (content is not null)
        {
            return content;
        }

        await WithFileLockAsync(openFile, () => EnsureContentAsync(openFile, cancellationToken), cancellationToken);

        return openFile.Content!;
    }

    private async Task EnsureContentAsync(OpenFile openFile, CancellationToken cancellationToken)
    {
        if (openFile.Content is not null)
        {
            return;
        }

        var entry = await _cache.GetAsync(openFile.ObjectKey, cancellationToken);

        // The cached copy is reused when its entry passes IsCurrentFor against the remote ETag and
        // its content file still exists.
        if (entry is not null && entry.IsCurrentFor(openFile.RemoteETag) && File.Exists(_cache.GetContentPath(entry)))
        {
            // Dirty changes left by an earlier session are adopted, so they are uploaded when this
            // file is next flushed or closed.
            if (entry.IsDirty && !openFile.IsDirty)
            {
                _logger.LogInformation("{Path} has local changes from an earlier session; they will be uploaded on close.", openFile.Path);
                openFile.MarkDirty(entry.LastModified);
            }
        }
        else if (!openFile.ExistsRemotely)
        {
            // A file that was never stored starts from an empty local file with no download.
            entry = await _cache.GetOrCreateEntryAsync(openFile.ObjectKey, cancellationToken);
            await File.WriteAllBytesAsync(_cache.GetContentPath(entry), Array.Empty<byte>(), cancellationToken);

            entry.ETag = null;
            entry.Size = 0;
            entry.LastModified = Now;
        }
        else
        {
            // The download lands in a temporary path and is moved into place only once complete,
            // so an interrupted download never replaces the cached content.
            var temporaryPath = _cache.CreateTemporaryPath();

            try
            {
                var info = await StorageCallAsync(openFile.Path, () => _storage.DownloadAsync(openFile.ObjectKey, temporaryPath, cancellationToken));

                entry = await _cache.GetOrCreateEntryAsync(openFile.ObjectKey, cancellationToken);
                File.Move(temporaryPath, _cache.GetContentPath(entry), overwrite: true);

                entry.ETag = info.ETag;
                entry.Size = info.Size;
                entry.LastModified = info.LastModified;
                entry.IsDirty = false;

                // The open file now follows the object that was actually downloaded.
                openFile.RemoteETag = info.ETag;
                openFile.LastModified = info.LastModified;
            }
            finally
            {
                // After a successful move this finds no file and does nothing.
                File.Delete(temporaryPath);
            }
        }

        entry.LastAccess = Now;
        await _cache.UpdateAsync(entry, cancellationToken);

        openFile.Content = OpenContentStream(_cache.GetContentPath(entry));
        // Size comes from the local file itself, not from the listing.
        openFile.Size = openFile.Content.Length;

        // Keys of all open files are pinned, so trimming after this load never removes content
        // still in use.
        await _cache.TrimAsync(GetPinnedKeys(), cancellationToken);
    }

    private async Task ResizeContentAsync(OpenFile openFile, long length, CancellationToken cancellationToken)
    {
        // Truncating to zero needs none of the old bytes, so the content is not downloaded.
        if (openFile.Content is null && length == 0)
        {
            // Nothing of the old content is needed, so it is not downloaded.
            var entry = await _cache.GetOrCreateEntryAsync(openFile.ObjectKey, cancellationToken);
            var contentPath = _cache.GetContentPath(entry);

            await File.WriteAllBytesAsync(contentPath, Array.Empty<byte>(), cancellationToken);
            openFile.Content = OpenContentStream(contentPath);
        }
        else
        {
            await EnsureContentAsync(openFile, cancellationToken);
            // SetLength cuts or extends the local file to the requested length.
            openFile.Content!.SetLength(length);
        }

        openFile.Size = length;

        // Marked dirty even when the length did not change.
        await MarkDirtyAsync(openFile, cancellationToken);
    }

    private async Task MarkDirtyAsync(OpenFile openFile, CancellationToken cancellationToken)
    {
        // In-memory state changes first; the cache entry is written only on the transition from
        // clean to dirty, so repeated calls cost no update.
        openFile.MarkDirty(Now);

        var entry = await _cache.GetOrCreateEntryAsync(openFile.ObjectKey, cancellationToken);

        if (!entry.IsDirty)
        {
            // The persisted flag lets EnsureContentAsync and UploadPendingChangesAsync find the
            // change after a restart.
            entry.IsDirty = true;
            entry.LastModified = openFile.LastModified;
            entry.LastAccess = openFile.LastModified;

            await _cache.UpdateAsync(entry, cancellationToken);
        }
    }

    private async Task UploadIfDirtyAsync(OpenFile openFile, CancellationToken cancellationToken)
    {
        // Clean files, deleted files and files whose content was never loaded have nothing to
        // upload.
        if (!openFile.IsDirty || openFile.IsDeleted || openFile.Content is null)
        {
            return;
        }

        // The stream is flushed so the upload reads the cache file with every write in it.
        await openFile.Content.FlushAsync(cancellationToken);

        var entry = await _cache.GetOrCreateEntryAsync(openFile.ObjectKey, cancellationToken);

        var info = await StorageCallAsync(openFile.Path, () => _storage.UploadAsync(openFile.ObjectKey, _cache.GetContentPath(entry), cancellationToken));

        openFile.MarkClean(info.ETag, info.Size, info.LastModified);

        entry.ETag = info.ETag;
        entry.Size = info.Size;
        entry.LastModified = info.LastModified;
        entry.LastAccess = Now;
        entry.IsDirty = false;

        await _cache.UpdateAsync(entry, cancellationToken);
        // The parent's cached listing then shows the uploaded size and ETag.
        _listings.Upsert(openFile.Path, ToEntry(openFile));

        _logger.LogDebug("Uploaded {Path} ({Size} bytes).", openFile.Path, info.Size);
    }

    private async Task ReleaseFileAsync(OpenFile openFile, CancellationToken cancellationToken)
    {
        using (_openFilesLock.EnterScope())
        {
            // Decremented under the lock; while other handles remain, nothing else happens.
            openFile.HandleCount--;

            if (openFile.HandleCount > 0)
            {
                return;
            }
        }

        // Waits without cancellation so a cancelled close cannot leave a file registered with no
        // handles.
        await openFile.Lock.WaitAsync(CancellationToken.None);

        try
        {
            // Reopened while waiting for the lock.
            if (openFile.HandleCount > 0)
            {
                return;
            }

            try
            {
                await UploadIfDirtyAsync(openFile, cancellationToken);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                _logger.LogError(exception, "Uploading {Path} failed; the change stays in the cache and is retried on the next mount.", openFile.Path);
                throw;
            }
            finally
            {
                var released = false;

                // Checked again because an open may arrive during the upload; only when the count
                // is still zero is the file unregistered and its content closed.
                using (_openFilesLock.EnterScope())
                {
                    if (openFile.HandleCount == 0)
                    {
                        released = true;

                        if (_openFiles.TryGetValue(openFile.Path, out var current) && ReferenceEquals(current, openFile))
                        {
                            _openFiles.Remove(openFile.Path);
                        }
                    }
                }

                if (released)
                {
                    // Disposed outside _openFilesLock, since closing the stream is awaited.
                    await DisposeContentAsync(openFile);
                }
            }
        }
        finally
        {
            openFile.Lock.Release();
        }
    }

    private static async Task DisposeContentAsync(OpenFile openFile)
    {
        var content = openFile.Content;

        if (content is not null)
        {
            // The field is cleared before disposing, so a later GetContentAsync loads the content
            // afresh instead of using a closed stream.
            openFile.Content = null;
            await content.DisposeAsync();
        }
    }

    /// <summary>
    /// BufferSize 0 disables FileStream buffering, so SetLength through the stream and RandomAccess
    /// calls on its SafeFileHandle see the same bytes; FileShare.Delete allows the cache file to be
    /// deleted or renamed while it is open.
    /// </summary>
    private static FileStream OpenContentStream(string path)
        => new(path, new FileStreamOptions
        {
            Mode = FileMode.Open,
            Access = FileAccess.ReadWrite,
            Share = FileShare.ReadWrite | FileShare.Delete,
            Options = FileOptions.RandomAccess | FileOptions.Asynchronous,
            BufferSize = 0,
        });

    private static async Task WithFileLockAsync(OpenFile openFile, Func<Task> action, CancellationToken cancellationToken)
    {
        // Cancellation while waiting leaves the lock untouched; once acquired it is always
        // released. Code already running inside an action calls the helpers directly instead of
        // coming back through this method.
        await openFile.Lock.WaitAsync(cancellationToken);

        try
        {
            await action();
        }
        finally
        {
            openFile.Lock.Release();
        }
    }

    // -- Guards -----------------------------------------------------------------------------

    private HandleState GetHandle(FileHandle handle)
    {
        // An unknown or already closed handle gives InvalidHandle.
        if (!_handles.TryGetValue(handle.Value, out var state))
        {
            throw new FileSystemException(FileSystemError.InvalidHandle, string.Format(Strings.HandleNotOpen, handle));
        }

        return state;
    }

    private HandleState GetWritableHandle(FileHandle handle)
    {
        var state = GetHandle(handle);

        // Permission comes from the open options recorded for this handle.
        if (!state.CanWrite)
        {
            throw new FileSystemException(FileSystemError.AccessDenied, string.Format(Strings.HandleReadOnly, handle));
        }

        return state;
    }

    private void EnsureWritable()
    {
        if (IsReadOnly)
        {
            throw FileSystemException.ReadOnly();
        }
    }

    private void RequireReadable(VirtualPath path)
    {
        // The root always passes; any other path is checked by its file-key form.
        if (!path.IsRoot && _storage.IsUnreadableKey(_mapper.ToFileKey(path)))
        {
            throw FileSystemException.Unreadable(path.Value);
        }
    }

    private bool IsOpen(VirtualPath path)
    {
        using (_openFilesLock.EnterScope())
        {
            return _openFiles.ContainsKey(path);
        }
    }

    private bool HasOpenFilesUnder(VirtualPath directory)
    {
        using (_openFilesLock.EnterScope())
        {
            return _openFiles.Keys.Any(path => path.IsSameOrDescendantOf(directory));
        }
    }

    private HashSet<string> GetPinnedKeys()
    {
        using (_openFilesLock.EnterScope())
        {
            // Keys of every registered open file, pinned against cache trimming.
            return _openFiles.Values.Select(file => file.ObjectKey).ToHashSet(StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Folders have size 0, no ETag and the mount time as their modification time.
    /// </summary>
    private FileSystemEntry DirectoryEntry(VirtualPath path)
        => new(path.Value, path.Name, IsDirectory: true, Size: 0, _mountedAt, ETag: null);

    /// <summary>
    /// The ETag is withheld while dirty, so DeleteFileAsync and GetChecksumAsync do not take the
    /// stored object's tag for the unsaved content.
    /// </summary>
    private static FileSystemEntry ToEntry(OpenFile openFile)
        => new(openFile.Path.Value, openFile.Path.Name, IsDirectory: false,
            openFile.Content?.Length ?? openFile.Size, openFile.LastModified, openFile.IsDirty ? null : openFile.RemoteETag);

    /// <summary>
    /// One per handle: the shared OpenFile and whether this handle may write.
    /// </summary>
    private sealed record HandleState(OpenFile File, bool CanWrite);

    /// <summary>
    /// Size starts null and is filled from the newest non-marker version found behind the marker;
    /// one left null is not listed.
    /// </summary>
    private sealed class DeletedFile(string name, DateTimeOffset deletedAt)
    {
        public string Name { get; } = name;

        public DateTimeOffset DeletedAt { get; } = deletedAt;

        public long? Size { get; set; }
    }
}
