/*
 * Exposes a remote directory tree, reached through IRemoteFileProtocol, as a bucket file system
 * with handle-based file I/O. Entry and child lookups go through a DirectoryListingCache whose
 * entries expire after a set time, and most operations patch that cache after a successful remote
 * call. Open files are shared per path in _openFiles with a handle count, and their bytes live in
 * a local content-cache file that reads and writes reach through RandomAccess. Writes only mark
 * the file dirty. Dirty content is pushed by FlushAsync and DisposeAsync, and
 * UploadPendingChangesAsync pushes dirty cache entries whose path is not open. Mutating calls
 * check EnsureWritable first, then existence and parent directory, then RequireReadable, and only
 * then call the remote side.
 */
namespace S3BucketClient.Modules.FileSystem.Application.Services;

using S3BucketClient.Modules.FileSystem.Application.Abstractions;
using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Modules.FileSystem.Domain.Entities;
using S3BucketClient.Modules.FileSystem.Domain.ValueObjects;

using Microsoft.Extensions.Logging;

using System.Collections.Concurrent;
using System.Linq;

/// <summary>
/// The <see cref="IBucketFileSystem"/> over a remote directory tree.
/// </summary>
public sealed partial class RemoteDirectoryFileSystem : IBucketFileSystem, IAsyncDisposable
{
    public RemoteDirectoryFileSystem(
        string volumeLabel,
        bool isReadOnly,
        IRemoteFileProtocol protocol,
        IContentCache cache,
        TimeSpan directoryListingTtl,
        TimeProvider timeProvider,
        ILogger<RemoteDirectoryFileSystem> logger,
        bool clearCacheOnDispose = false)
    {
        VolumeLabel = volumeLabel;
        _clearCacheOnDispose = clearCacheOnDispose;
        IsReadOnly = isReadOnly;
        _protocol = protocol;
        _cache = cache;
        _timeProvider = timeProvider;
        _logger = logger;
        // The listing cache takes the same TimeProvider, so its expiry and the Now timestamps used
        // below come from one clock.
        _listings = new DirectoryListingCache(directoryListingTtl, timeProvider);
        _mountedAt = timeProvider.GetUtcNow();
    }

    /// <summary>
    /// Only Encrypted or None is ever reported, and that depends on the protocol alone.
    /// </summary>
    public FileSystemFeatures Features
        => _protocol.IsEncrypted ? FileSystemFeatures.Encrypted : FileSystemFeatures.None;

    public Task<FileSystemEntry> GetEntryAsync(string path, CancellationToken cancellationToken)
        => GetEntryAsync(VirtualPath.Parse(path), cancellationToken);

    public async Task<IReadOnlyList<FileSystemEntry>> ListDirectoryAsync(string path, CancellationToken cancellationToken)
    {
        VirtualPath directory = VirtualPath.Parse(path);
        // The path must resolve to a directory before its children are fetched. A null child map
        // afterwards is still reported as NotFound.
        await RequireDirectoryAsync(directory, cancellationToken);
        IReadOnlyDictionary<string, FileSystemEntry> children = await GetChildrenAsync(directory, cancellationToken)
            ?? throw FileSystemException.NotFound(directory.Value);
        // An ordinal sort gives a fixed order whatever the dictionary order is. Uppercase sorts
        // first, so "B.txt" comes before "a.txt".
        return children.Values.OrderBy(child => child.Name, StringComparer.Ordinal).ToList();
    }

    public async Task<FileHandle> OpenFileAsync(string path, FileOpenOptions options, CancellationToken cancellationToken)
    {
        VirtualPath filePath = VirtualPath.Parse(path);
        if (filePath.IsRoot)
        {
            throw FileSystemException.IsADirectory(filePath.Value);
        }
        // Opening for writing, or with any mode but Open, is refused on a read-only mount before
        // any remote lookup is made.
        if (options.Write || options.Mode != FileOpenMode.Open)
        {
            EnsureWritable();
        }

        // A null entry means the path does not exist yet. Several checks below depend on that.
        FileSystemEntry? entry = await GetEntryAsync(filePath, cancellationToken);
        if (entry is not null && entry.IsDirectory)
        {
            throw FileSystemException.IsADirectory(filePath.Value);
        }
        if (options.Write || options.Mode != FileOpenMode.Open)
        {
            RequireReadable(filePath);
        }
        // Open and Truncate need an existing file, and CreateNew needs a missing one. Any other
        // mode falls through and accepts either case.
        switch (options.Mode)
        {
            case FileOpenMode.Open:
            case FileOpenMode.Truncate:
                if (entry is null)
                {
                    throw FileSystemException.NotFound(filePath.Value);
                }
                break;
            case FileOpenMode.CreateNew when entry is not null:
                throw FileSystemException.AlreadyExists(filePath.Value);
        }
        // Only a file about to be created needs its parent directory checked, because an existing
        // entry already implies the parent exists.
        if (entry is null)
        {
            await RequireDirectoryAsync(filePath.Parent, cancellationToken);
        }
        // A new file always starts empty. For example, CreateOrTruncate on an existing 100-byte
        // file sets this flag, so the content is resized to 0. Open on that same file leaves it
        // false and keeps all 100 bytes.
        bool truncateOnOpen = entry is null
            || options.Mode is FileOpenMode.Truncate or FileOpenMode.CreateOrTruncate;

        OpenFile file;
        // The lock makes concurrent opens of one path share a single OpenFile. HandleCount counts
        // every handle that refers to it.
        lock (_openFilesLock)
        {
            if (!_openFiles.TryGetValue(filePath, out file!))
            {
                // A new OpenFile is seeded from the remote entry. A file that does not exist yet
                // gets no ETag, size 0 and the current time.
                file = new OpenFile(
                    filePath,
                    CacheKey(filePath),
                    entry is not null,
                    entry?.ETag,
                    entry?.Size ?? 0L,
                    entry?.LastModified ?? Now);
                _openFiles[filePath] = file;
            }
            file.HandleCount++;
        }
        try
        {
            if (truncateOnOpen)
            {
                // Truncation runs under the per-file lock. The listing is then updated so later
                // lookups see size 0 without a remote call.
                await WithFileLockAsync(file, () => ResizeContentAsync(file, 0, cancellationToken), cancellationToken);
                _listings.Upsert(filePath, ToEntry(file));
            }
        }
        catch
        {
            // If truncation fails, the reference taken above is released before the exception is
            // rethrown, so the handle count does not stay raised.
            await ReleaseFileAsync(file, cancellationToken);
            throw;
        }

        // Interlocked.Increment keeps handle numbers unique across concurrent opens. The handle
        // state records whether this handle was opened for writing.
        var handle = new FileHandle((ulong)Interlocked.Increment(ref _nextHandle));
        _handles[handle.Value] = new HandleState(file, options.Write);
        return handle;
    }

    public FileSystemEntry GetOpenFileEntry(FileHandle handle)
        => ToEntry(GetHandle(handle).File);

    /// <remarks>Reads the locally cached content of the file.</remarks>
    public async Task<int> ReadAsync(FileHandle handle, long offset, Memory<byte> buffer, CancellationToken cancellationToken)
    {
        OpenFile file = GetHandle(handle).File;
        FileStream content = await GetContentAsync(file, cancellationToken);
        int total = 0;
        // RandomAccess.ReadAsync may return fewer bytes than asked, so the loop keeps reading. It
        // stops when the buffer is full or a read returns 0 at end of file. For example, an
        // 8192-byte buffer at offset 0 of a 5000-byte file returns 5000.
        while (total < buffer.Length)
        {
            int read = await RandomAccess.ReadAsync(content.SafeFileHandle, buffer[total..], offset + total, cancellationToken);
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
        OpenFile file = GetWritableHandle(handle).File;
        FileStream content = await GetContentAsync(file, cancellationToken);
        // Bytes go only to the local content file at the given offset, and nothing is uploaded
        // here.
        await RandomAccess.WriteAsync(content.SafeFileHandle, data, offset, cancellationToken);
        // The first write marks the file dirty under the file lock. Later writes only move
        // LastModified, which skips the lock.
        if (!file.IsDirty)
        {
            await WithFileLockAsync(file, () => MarkDirtyAsync(file, cancellationToken), cancellationToken);
        }
        else
        {
            file.LastModified = Now;
        }
        // The full length of data is reported as written, since RandomAccess.WriteAsync has no
        // partial-count result.
        return data.Length;
    }

    public Task SetLengthAsync(FileHandle handle, long length, CancellationToken cancellationToken)
    {
        // A negative length is rejected before the handle is even looked up.
        ArgumentOutOfRangeException.ThrowIfNegative(length);
        OpenFile file = GetWritableHandle(handle).File;
        return WithFileLockAsync(file, () => ResizeContentAsync(file, length, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Pushes the changes of the handle's file without giving the handle up.
    /// A clean open file writes nothing.
    /// </summary>
    public Task FlushAsync(FileHandle handle, CancellationToken cancellationToken)
    {
        OpenFile file = GetHandle(handle).File;
        return WithFileLockAsync(file, () => UploadIfDirtyAsync(file, cancellationToken), cancellationToken);
    }

    public async Task CloseAsync(FileHandle handle, CancellationToken cancellationToken)
    {
        // TryRemove makes a second close of the same handle fail with InvalidHandle, so the file
        // reference is released only once.
        if (!_handles.TryRemove(handle.Value, out HandleState? state))
        {
            throw new FileSystemException(
                FileSystemError.InvalidHandle,
                string.Format(Resources.Strings.HandleNotOpen, handle));
        }
        await ReleaseFileAsync(state.File, cancellationToken);
    }

    public async Task CreateDirectoryAsync(string path, CancellationToken cancellationToken)
    {
        EnsureWritable();
        VirtualPath directory = VirtualPath.Parse(path);
        // The root, or any existing entry whether file or directory, counts as already existing.
        if (directory.IsRoot || await GetEntryAsync(directory, cancellationToken) is not null)
        {
            throw FileSystemException.AlreadyExists(directory.Value);
        }
        await RequireDirectoryAsync(directory.Parent, cancellationToken);
        RequireReadable(directory);
        await CallAsync(directory, () => _protocol.CreateDirectoryAsync(directory.Value, cancellationToken));

        // After the remote create, the new entry is added to its parent's listing and given an
        // empty child list. Listing it straight away then needs no remote call.
        _listings.Upsert(directory, DirectoryEntry(directory, Now));
        _listings.Set(directory, []);
    }

    public async Task<FileSystemEntry> UploadFileAsync(
        string localPath,
        string path,
        IProgress<long>? progress,
        CancellationToken cancellationToken)
    {
        EnsureWritable();
        VirtualPath filePath = VirtualPath.Parse(path);
        if (filePath.IsRoot)
        {
            throw FileSystemException.IsADirectory(filePath.Value);
        }
        // A path with an open handle is refused, because its cached content is in use by that
        // handle.
        if (IsOpen(filePath))
        {
            throw new FileSystemException(FileSystemError.AccessDenied, string.Format(Resources.Strings.FileIsOpen, filePath));
        }
        FileSystemEntry? existing = await GetEntryAsync(filePath, cancellationToken);
        if (existing is not null && existing.IsDirectory)
        {
            throw FileSystemException.IsADirectory(filePath.Value);
        }
        await RequireDirectoryAsync(filePath.Parent, cancellationToken);
        RequireReadable(filePath);

        RemoteItem uploaded = await CallAsync(
            filePath,
            () => _protocol.UploadAsync(localPath, filePath.Value, cancellationToken));
        // The returned entry uses the size, time and version the remote side reports, not values
        // from the local file.
        var entry = new FileSystemEntry(
            filePath.Value, filePath.Name, false, uploaded.Size, uploaded.LastModified, uploaded.VersionToken);
        _listings.Upsert(filePath, entry);
        // Progress is reported once, with the final size, after the transfer has finished.
        progress?.Report(uploaded.Size);
        return entry;
    }

    public async Task DownloadFileAsync(string path, string localPath, IProgress<long>? progress, CancellationToken cancellationToken)
    {
        VirtualPath filePath = VirtualPath.Parse(path);
        if (filePath.IsRoot)
        {
            throw FileSystemException.IsADirectory(filePath.Value);
        }
        if (IsOpen(filePath))
        {
            throw new FileSystemException(FileSystemError.AccessDenied, string.Format(Resources.Strings.FileIsOpen, filePath));
        }
        // Like the upload, this refuses open paths and directories. It leaves the listing cache
        // unchanged because the remote tree does not change.
        FileSystemEntry entry = await GetEntryAsync(filePath, cancellationToken)
            ?? throw FileSystemException.NotFound(filePath.Value);
        if (entry.IsDirectory)
        {
            throw FileSystemException.IsADirectory(filePath.Value);
        }
        RequireReadable(filePath);

        RemoteItem downloaded = await CallAsync(
            filePath,
            () => _protocol.DownloadAsync(filePath.Value, localPath, cancellationToken));
        progress?.Report(downloaded.Size);
    }

    public async Task DeleteFileAsync(string path, CancellationToken cancellationToken)
    {
        EnsureWritable();
        VirtualPath filePath = VirtualPath.Parse(path);
        // Deleting the root is not guarded here by name. Its entry is a directory, so it fails the
        // IsDirectory check.
        FileSystemEntry entry = await GetEntryAsync(filePath, cancellationToken)
            ?? throw FileSystemException.NotFound(filePath.Value);
        if (entry.IsDirectory)
        {
            throw FileSystemException.IsADirectory(filePath.Value);
        }
        RequireReadable(filePath);
        await DeleteFileCoreAsync(filePath, cancellationToken);
    }

    public async Task DeleteDirectoryAsync(string path, CancellationToken cancellationToken)
    {
        EnsureWritable();
        VirtualPath directory = VirtualPath.Parse(path);
        if (directory.IsRoot)
        {
            throw new FileSystemException(FileSystemError.AccessDenied, Resources.Strings.RootCannotBeDeleted);
        }
        await RequireDirectoryAsync(directory, cancellationToken);
        RequireReadable(directory);
        // Open files under the directory are reported as DirectoryNotEmpty even if the remote
        // listing is empty.
        if (HasOpenFilesUnder(directory))
        {
            throw new FileSystemException(FileSystemError.DirectoryNotEmpty, string.Format(Resources.Strings.ContainsOpenFiles, directory));
        }

        // The cached listing is dropped so the emptiness check uses a fresh remote listing rather
        // than a possibly stale one.
        _listings.Invalidate(directory);
        IReadOnlyDictionary<string, FileSystemEntry> children = await GetChildrenAsync(directory, cancellationToken)
            ?? throw FileSystemException.NotFound(directory.Value);
        // Only an empty directory is deleted. Use DeleteTreeAsync for recursive removal.
        if (children.Count > 0)
        {
            throw new FileSystemException(
                FileSystemError.DirectoryNotEmpty,
                string.Format(Resources.Strings.NotEmpty, directory));
        }

        await CallAsync(directory, () => _protocol.DeleteDirectoryAsync(directory.Value, cancellationToken));
        _listings.Remove(directory);
    }

    public async Task DeleteTreeAsync(string path, CancellationToken cancellationToken)
    {
        EnsureWritable();
        VirtualPath target = VirtualPath.Parse(path);
        if (target.IsRoot)
        {
            throw new FileSystemException(FileSystemError.AccessDenied, Resources.Strings.RootCannotBeDeleted);
        }
        FileSystemEntry entry = await GetEntryAsync(target, cancellationToken)
            ?? throw FileSystemException.NotFound(target.Value);
        RequireReadable(target);

        // A target that is a file falls back to a single-file delete. The open-file check below
        // applies only to directories.
        if (!entry.IsDirectory)
        {
            await DeleteFileCoreAsync(target, cancellationToken);
            return;
        }
        if (HasOpenFilesUnder(target))
        {
            throw new FileSystemException(FileSystemError.DirectoryNotEmpty, string.Format(Resources.Strings.ContainsOpenFiles, target));
        }

        await DeleteRemoteTreeAsync(target, cancellationToken);
        // The cached content of the deleted subtree.
        await _cache.RemovePrefixAsync(CacheKey(target) + "/", cancellationToken);
        _listings.Remove(target);
    }

    public async Task MoveAsync(string sourcePath, string destinationPath, bool replaceExisting, CancellationToken cancellationToken)
    {
        EnsureWritable();
        VirtualPath source = VirtualPath.Parse(sourcePath);
        VirtualPath destination = VirtualPath.Parse(destinationPath);
        if (source.IsRoot || destination.IsRoot)
        {
            throw new FileSystemException(FileSystemError.AccessDenied, Resources.Strings.RootCannotBeMoved);
        }
        RequireReadable(source);
        RequireReadable(destination);
        // Moving a path onto itself is a no-op, but only after both paths have passed the writable
        // and readable checks.
        if (source == destination)
        {
            return;
        }
        // Moving into one's own subtree is rejected, for example "/a" to "/a/b".
        if (destination.IsSameOrDescendantOf(source))
        {
            throw new FileSystemException(
                FileSystemError.InvalidPath,
                string.Format(Resources.Strings.CannotMoveIntoItself, source));
        }
        FileSystemEntry sourceEntry = await GetEntryAsync(source, cancellationToken)
            ?? throw FileSystemException.NotFound(source.Value);
        await RequireDirectoryAsync(destination.Parent, cancellationToken);

        bool replaceFile = false;
        // When the destination exists, the replace rules apply. A directory onto a directory
        // deletes the destination through DeleteDirectoryAsync, so a non-empty destination fails.
        // A directory onto a file, or a file onto a directory, throws. A file onto an open file
        // deletes the destination first. A file onto a closed file leaves the replacement to
        // MoveFileAsync through replaceFile.
        if (await GetEntryAsync(destination, cancellationToken) is FileSystemEntry existing)
        {
            if (!replaceExisting)
            {
                throw FileSystemException.AlreadyExists(destination.Value);
            }
            if (sourceEntry.IsDirectory)
            {
                if (!existing.IsDirectory)
                {
                    throw FileSystemException.NotADirectory(destination.Value);
                }
                await DeleteDirectoryAsync(destination.Value, cancellationToken);
            }
            else if (existing.IsDirectory)
            {
                throw FileSystemException.IsADirectory(destination.Value);
            }
            else if (IsOpen(destination))
            {
                await DeleteFileCoreAsync(destination, cancellationToken);
            }
            else
            {
                replaceFile = true;
            }
        }

        if (sourceEntry.IsDirectory)
        {
            await MoveDirectoryAsync(source, destination, cancellationToken);
        }
        else
        {
            await MoveFileAsync(source, destination, sourceEntry, replaceFile, cancellationToken);
        }
    }

    /// <summary>
    /// Access control is not supported, so both get and set throw NotSupported without touching the
    /// path.
    /// </summary>
    public Task<ObjectAccessControl> GetAccessControlAsync(string path, CancellationToken cancellationToken)
        => throw new FileSystemException(FileSystemError.NotSupported, Resources.Strings.FileServerNoAccessControl);

    public Task SetAccessControlAsync(string path, ObjectAccessControl accessControl, CancellationToken cancellationToken)
        => throw new FileSystemException(FileSystemError.NotSupported, Resources.Strings.FileServerNoAccessControl);

    public async Task<IReadOnlyDictionary<string, string>> GetMetadataAsync(string path, CancellationToken cancellationToken)
    {
        VirtualPath filePath = await RequireUploadedFileAsync(path, cancellationToken);
        IReadOnlyDictionary<string, string> properties = await CallAsync(
            filePath,
            () => _protocol.GetPropertiesAsync(filePath.Value, cancellationToken));
        // A null property map from the protocol means it has no metadata support, and that is
        // reported as NotSupported.
        return properties ?? throw new FileSystemException(
            FileSystemError.NotSupported, Resources.Strings.FileServerNoMetadata);
    }

    public Task SetMetadataAsync(string path, IReadOnlyDictionary<string, string> metadata, CancellationToken cancellationToken)
        => throw new FileSystemException(FileSystemError.NotSupported, Resources.Strings.FileServerMetadataReadOnly);

    public Task<ShareLink> CreateShareLinkAsync(string path, ShareLinkRequest request, CancellationToken cancellationToken)
        => throw new FileSystemException(FileSystemError.NotSupported, Resources.Strings.FileServerNoShareLinks);

    public async Task<int> ReadRangeAsync(string path, long offset, Memory<byte> buffer, CancellationToken cancellationToken)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        VirtualPath filePath = await RequireUploadedFileAsync(path, cancellationToken);
        // The range is read straight from the remote file, not from the local content cache, after
        // checking that the file exists remotely.
        return await CallAsync(filePath, () => _protocol.ReadRangeAsync(filePath.Value, offset, buffer, cancellationToken));
    }

    public async Task<int> UploadPendingChangesAsync(CancellationToken cancellationToken)
    {
        // A read-only mount uploads nothing and reports 0.
        if (IsReadOnly)
        {
            return 0;
        }
        int uploaded = 0;
        foreach (CachedObject entry in await _cache.GetDirtyAsync(cancellationToken))
        {
            VirtualPath path;
            try
            {
                // Cache object keys are relative, so a leading slash turns each one into a virtual
                // path.
                path = VirtualPath.Parse("/" + entry.ObjectKey);
            }
            catch (FileSystemException)
            {
                // The cache can hold object keys the virtual model rejects.
                continue;
            }
            // Open files are skipped because their handles own their uploads.
            if (path.IsRoot || IsOpen(path))
            {
                continue;
            }
            try
            {
                // The upload reads from the cached content file, not from an open stream.
                RemoteItem remote = await _protocol.UploadAsync(_cache.GetContentPath(entry), path.Value, cancellationToken);
                // The cache entry takes the remote version, size and time and is marked clean
                // before it is saved. It will then not be uploaded again.
                entry.ETag = remote.VersionToken;
                entry.Size = remote.Size;
                entry.LastModified = remote.LastModified;
                entry.IsDirty = false;
                await _cache.UpdateAsync(entry, cancellationToken);
                // The parent listing is invalidated so the next lookup fetches the new size and
                // version.
                _listings.Invalidate(path.Parent);
                uploaded++;
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // A failed entry stays dirty and is only logged, and the loop moves on.
                // Cancellation is not caught, so it stops the whole pass.
                _logger.LogWarning(exception, "Pending upload of {Path} failed; it will be retried next time.", path);
            }
        }
        // The result counts only successful uploads, not skipped or failed entries.
        return uploaded;
    }

    public async ValueTask DisposeAsync()
    {
        List<OpenFile> files;
        // Open files are copied and cleared under the lock, so the uploads below run outside it.
        lock (_openFilesLock)
        {
            files = [.. _openFiles.Values];
            _openFiles.Clear();
        }
        foreach (OpenFile file in files)
        {
            // A handle nobody closed must still push its changes.
            try
            {
                // CancellationToken.None keeps shutdown from cancelling the last upload of each
                // file.
                await WithFileLockAsync(file, () => UploadIfDirtyAsync(file, CancellationToken.None), CancellationToken.None);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Uploading {Path} while closing the file system failed; the change stays in the cache.", file.Path);
            }
            finally
            {
                // The content stream never outlives the mount, whatever the upload did.
                await DisposeContentAsync(file);
            }
        }
        _handles.Clear();
        // The protocol is disposed only after every open file's upload attempt, since those
        // uploads use it.
        await _protocol.DisposeAsync();

        if (_clearCacheOnDispose)
        {
            try
            {
                // Only clean entries are cleared. Dirty content survives for a later
                // UploadPendingChangesAsync. A failure here is logged and does not fail the
                // dispose.
                await _cache.ClearCleanAsync(CancellationToken.None);
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "Clearing the content cache failed.");
            }
        }
    }

    private DateTimeOffset Now => _timeProvider.GetUtcNow();

    /// <summary>
    /// The cache key of a path: its relative portion.
    /// </summary>
    private static string CacheKey(VirtualPath path) => path.Relative;
}
