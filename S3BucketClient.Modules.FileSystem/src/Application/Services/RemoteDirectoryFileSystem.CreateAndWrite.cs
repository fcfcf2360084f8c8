/*
 * Creates, writes, flushes, uploads and renames files in a bucket-backed file system whose open
 * handles keep their bytes in a local cache until uploaded. A write goes into the handle's cached
 * content file and marks both the handle and its cache row dirty. FlushAsync uploads a dirty
 * handle's cached content and marks both clean again, while UploadPendingAsync sweeps dirty cache
 * rows whose paths have no open handle. CreateFileAsync bypasses handles and the cache and uploads
 * a local file directly. Renaming an open file moves it remotely first, then moves its cache row
 * and content, then its entry in the open-file map guarded by _openFilesLock.
 */
using Microsoft.Extensions.Logging;
using S3BucketClient.Modules.FileSystem.Application.Abstractions;
using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Modules.FileSystem.Domain.Entities;
using S3BucketClient.Modules.FileSystem.Domain.ValueObjects;
using S3BucketClient.Modules.FileSystem.Resources;

namespace S3BucketClient.Modules.FileSystem.Application.Services;

/// <summary>
/// The implementation of <see cref="IBucketFileSystem"/> over an <see cref="IRemoteFileTransport"/>.
/// A handle's uncommitted bytes live in the local file data cache until they are uploaded.
/// </summary>
public sealed partial class RemoteDirectoryFileSystem : IBucketFileSystem, IAsyncDisposable
{
    public async ValueTask<FileSystemEntry> CreateFileAsync(
        string path, string localPath, IProgress<long>? progress = null, CancellationToken cancellationToken = default)
    {
        EnsureWritable();

        VirtualPath filePath = VirtualPath.Parse(path);
        if (filePath.IsRoot)
        {
            throw FileSystemException.IsADirectory(filePath.Value);
        }

        // Refused while a handle is open on this path, because that handle's cached bytes could
        // later be uploaded over this file.
        if (IsOpen(filePath))
        {
            throw new FileSystemException(FileSystemError.AccessDenied, string.Format(Strings.FileIsOpen, filePath));
        }

        FileSystemEntry? existing = await GetEntryAsync(filePath, cancellationToken);
        // A null entry means nothing exists at the path yet, and the create goes ahead.
        if (existing?.IsDirectory == true)
        {
            throw FileSystemException.IsADirectory(filePath.Value);
        }

        await RequireDirectoryAsync(filePath.Parent, cancellationToken);
        RequireReadable(filePath);

        RemoteItem result = await CallAsync(filePath, () =>
            _protocol.UploadAsync(localPath, filePath.Value, cancellationToken));

        // The entry is built from what the remote returned rather than from the local file, and
        // the upsert keeps the listing current without listing the directory again.
        FileSystemEntry entry = new(filePath.Value, filePath.Name, false, result.Size, result.LastModified, result.VersionToken);
        _listings.Upsert(filePath, entry);

        // Progress is reported once, with the final size, after the upload has finished.
        progress?.Report(result.Size);

        return entry;
    }

    public async ValueTask FlushAsync(IReadWriteFile file, CancellationToken cancellationToken = default)
    {
        // Does nothing unless the handle is dirty, not deleted and has open content.
        if (file.IsDirty && !file.IsDeleted && file.Content != null)
        {
            // The stream is flushed first so the file on disk holds every written byte before it
            // is uploaded from its path.
            await file.Content.FlushAsync(cancellationToken);

            CachedObject entry = await _cache.GetOrCreateEntryAsync(file.ObjectKey, cancellationToken);

            RemoteItem item = await CallAsync(file.Path, () =>
                _protocol.UploadAsync(_cache.GetContentPath(entry), file.Path.Value, cancellationToken));

            file.MarkClean(item.VersionToken ?? "", item.Size, item.LastModified);

            // The remote just named the uploaded object - clearing rather than keeping the stale
            // predecessor is what keeps the next close from deciding, wrongly, that someone else wrote.
            if (item.VersionToken is null)
            {
                file.RemoteETag = null;
            }
            
            // The cache row is made to match the uploaded object, and its dirty flag is cleared so
            // UploadPendingAsync will not upload it a second time.
            entry.ETag = item.VersionToken;
            entry.Size = item.Size;
            entry.LastModified = item.LastModified;
            entry.LastAccess = Now;
            entry.IsDirty = false;

            await _cache.UpdateAsync(entry, cancellationToken);

            _listings.Upsert(file.Path, ToEntry(file));

            _logger.LogDebug("Uploaded {Path} ({Size} bytes).", file.Path, item.Size);
        }
    }

    public async ValueTask<int> UploadPendingAsync(CancellationToken cancellationToken = default)
    {
        // In read-only mode it returns 0 without reading the cache.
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
                // Object keys have no leading slash, so one is added to build a path. A key that
                // fails to parse is skipped and stays dirty.
                path = VirtualPath.Parse("/" + entry.ObjectKey);
            }
            catch (FileSystemException)
            {
                continue;
            }

            // An open path is left to its handle's flush, and the root is never uploaded.
            if (path.IsRoot || IsOpen(path))
            {
                continue;
            }

            try
            {
                // The upload is called directly rather than through CallAsync, so one failure is
                // only logged and the loop continues. Cancellation still propagates and ends the
                // sweep.
                RemoteItem item = await _protocol.UploadAsync(_cache.GetContentPath(entry), path.Value, cancellationToken);

                entry.ETag = item.VersionToken;
                entry.Size = item.Size;
                entry.LastModified = item.LastModified;
                entry.IsDirty = false;

                await _cache.UpdateAsync(entry, cancellationToken);

                // Invalidates the parent's listing instead of upserting an entry, so the next
                // listing is fetched fresh.
                _listings.Invalidate(path.Parent);
                uploaded++;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Pending upload of {Path} failed; it will be retried next time.", path);
            }
        }

        return uploaded;
    }

    /// <summary>
    /// Runs <paramref name="action"/> while holding <paramref name="file"/>'s lock.
    /// </summary>
    public static async Task WithFileLockAsync(
        IReadWriteFile file, Func<Task> action, CancellationToken cancellationToken)
    {
        // The lock is taken before the try block, so a cancelled wait never releases a lock it did
        // not acquire.
        await file.Lock.WaitAsync(cancellationToken);
        try
        {
            await action();
        }
        finally
        {
            file.Lock.Release();
        }
    }

    /// <summary>
    /// RandomAccess writes at the given offset without using the stream's position. The returned
    /// count is always data.Length.
    /// </summary>
    public async ValueTask<int> WriteFileAsync(Guid handle, byte[] data, long offset, CancellationToken cancellationToken)
    {
        ReadWriteFile file = GetWritableHandle(handle).File;
        FileStream content = await GetContentAsync(file, cancellationToken);

        await RandomAccess.WriteAsync(content.SafeFileHandle, data, offset, cancellationToken);

        // Only the first write takes the lock and marks the cache row dirty. For example, three
        // writes in a row take the lock once, and the last two only update LastModified.
        if (!file.IsDirty)
        {
            await WithFileLockAsync(file, async () =>
            {
                file.IsDirty = true;
                file.LastModified = Now;

                CachedObject entry = await _cache.GetOrCreateEntryAsync(file.ObjectKey, cancellationToken);
                // Marking the row dirty lets UploadPendingAsync find the data even if the handle
                // is never flushed.
                entry.IsDirty = true;
                await _cache.UpdateAsync(entry, cancellationToken);
            },
                cancellationToken);
        }
        else
        {
            file.LastModified = Now;
        }

        return data.Length;
    }
    
    private Task RenameFileAsync(
        ReadWriteFile openFile, VirtualPath source, VirtualPath destination, bool replaceFile, CancellationToken cancellationToken)
    {
        string sourceKey = source.ToObjectName();
        string destinationKey = destination.ToObjectName();

        return WithFileLockAsync(openFile, async () =>
        {
            // When no remote copy exists the file lives only in the cache. With replaceFile set,
            // the destination object is deleted instead of renaming anything.
            if (openFile.ExistsRemotely)
            {
                await CallAsync(source,
                    () =>
                        _protocol.RenameAsync(source.Value, destination.Value, replaceFile, cancellationToken));
            }
            else if (replaceFile)
            {
                await CallAsync(destination,
                    () =>
                        _protocol.DeleteFileAsync(destination.Value, cancellationToken));
            }

            // Row and content move together in this one disk - doing it before the remote
            // acknowledged the move would repoint rows at files that do not exist.
            await _cache.RemoveAsync(destinationKey, cancellationToken);
            // Removing the destination row first clears any cached object already held under that
            // key.
            await _cache.RenameAsync(sourceKey, destinationKey, cancellationToken);

            // Both map changes and the handle's move happen under one lock, so other holders of
            // the lock see the handle under exactly one path.
            lock (_openFilesLock)
            {
                _openFiles.Remove(source);
                _openFiles[destination] = openFile;
                openFile.MoveTo(destination, destinationKey);
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Adapts a call with no result to the value-returning CallAsync overload by returning true.
    /// </summary>
    private Task CallAsync(VirtualPath path, Func<Task> call) =>
        CallAsync(path, async () =>
        {
            await call();
            return true;
        });
}
