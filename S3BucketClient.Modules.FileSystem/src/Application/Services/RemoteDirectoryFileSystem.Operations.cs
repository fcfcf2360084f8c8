namespace S3BucketClient.Modules.FileSystem.Application.Services;

using Abstractions;
using Contracts;
using Domain.Entities;
using Domain.ValueObjects;
using Microsoft.Extensions.Logging;
using Resources;
using System.Collections.Concurrent;

/// <summary>
/// Presents a remote directory over SFTP, FTP or FTPS as a file system whose content is
/// kept in a persistent cache until it is changed.
///
/// Files are read and written as whole objects: the first read or write of a file downloads
/// it into the cache, subsequent access is local, and a changed file is uploaded when its
/// last handle is released or when the file system is unmounted. A random-access write is
/// therefore not shipped as a single byte range; this storage has no such operation.
/// </summary>
public sealed partial class RemoteDirectoryFileSystem : IBucketFileSystem, IAsyncDisposable
{
    private async Task<FileSystemEntry?> GetEntryAsync(
        VirtualPath path, CancellationToken cancellationToken)
    {
        if (path.IsRoot)
        {
            return DirectoryEntry(path, this._mountedAt);
        }

        using (this._openFilesLock.EnterScope())
        {
            // An open file answers from its in-memory state, which may be newer than the listing
            // or not on the server yet.
            if (this._openFiles.TryGetValue(path, out var openFile))
            {
                return ToEntry(openFile);
            }
        }

        var children = await this.GetChildrenAsync(path.Parent, cancellationToken);

        return children is not null
            && children.TryGetValue(path.Name, out var entry) ? entry : null;
    }

    private async Task<IReadOnlyDictionary<string, FileSystemEntry>?> GetChildrenAsync(
        VirtualPath directory, CancellationToken cancellationToken)
    {
        Dictionary<string, FileSystemEntry> children;

        if (this._listings.TryGet(directory, out var cached))
        {
            // The cached listing is copied so that the open-file overlay below never changes what
            // the listing cache holds.
            children = new Dictionary<string, FileSystemEntry>(cached, StringComparer.Ordinal);
        }
        else
        {
            // This recursion ends at the root. A non-root directory is checked by listing its
            // parent, which checks the parent's own parent, and so on, so each ancestor must exist
            // and be a directory.
            if (!directory.IsRoot)
            {
                var directoryEntry = await this.GetEntryAsync(directory, cancellationToken);

                if (directoryEntry is null || !directoryEntry.IsDirectory)
                {
                    return null;
                }
            }

            children = await this.FetchChildrenAsync(directory, cancellationToken);
            // The listing is cached as the server reported it, before open files are laid over it.
            this._listings.Set(directory, children.Values);
        }

        // Files that are still open are shown with their in-memory state, so a file that
        // has not been uploaded yet appears directly and a file that has changed since it
        // was listed does not appear with a stale size.
        using (this._openFilesLock.EnterScope())
        {
            foreach (var openFile in this._openFiles.Values)
            {
                if (openFile.Path.Parent == directory && !openFile.IsDeleted)
                {
                    children[openFile.Path.Name] = ToEntry(openFile);
                }
            }
        }

        return children;
    }

    private async Task<Dictionary<string, FileSystemEntry>> FetchChildrenAsync(
        VirtualPath directory, CancellationToken cancellationToken)
    {
        var items = await this.CallAsync(directory,
            () => this._protocol.ListAsync(directory.Value, cancellationToken));

        var children = new Dictionary<string, FileSystemEntry>(StringComparer.Ordinal);

        foreach (var item in items)
        {
            VirtualPath path;

            try
            {
                path = directory.Combine(item.Name);
            }
            catch (FileSystemException)
            {
                // Names that are not valid in any file system, for example those
                // containing a separator, are not shown.
                this._logger.LogDebug(
                    "Skipping {Name} in {Directory}: not a valid file name here.", item.Name, directory);
                continue;
            }

            var entry = item.IsDirectory
                ? DirectoryEntry(path, item.LastModified)
                : new FileSystemEntry(
                    path.Value,
                    item.Name,
                    false,
                    item.Size,
                    item.LastModified,
                    item.VersionToken);

            children[item.Name] = this._protocol.IsEncrypted && this._protocol.IsUnreadablePath(path.Value)
                ? entry with { IsUnreadable = true }
                : entry;
        }

        return children;
    }

    private async Task DeleteFileCoreAsync(VirtualPath filePath, CancellationToken cancellationToken)
    {
        var existsRemotely = true;
        OpenFile? openFile;

        using (this._openFilesLock.EnterScope())
        {
            this._openFiles.TryGetValue(filePath, out openFile);
        }

        if (openFile is not null)
        {
            // The flag is read and the file marked deleted under the file's lock, so this does not
            // interleave with a download or upload running on the same file.
            await WithFileLockAsync(openFile, () =>
            {
                existsRemotely = openFile.ExistsRemotely;
                openFile.MarkDeleted();
                return Task.CompletedTask;
            }, cancellationToken);

            using (this._openFilesLock.EnterScope())
            {
                // The path is removed only if it still maps to this object. Meanwhile another open
                // or a move may have registered a different file there.
                if (this._openFiles.TryGetValue(filePath, out var current) && ReferenceEquals(current, openFile))
                {
                    this._openFiles.Remove(filePath);
                }
            }
        }

        // A file that exists only in the cache was never written to the server, so there
        // is nothing to delete there.
        if (existsRemotely)
        {
            await this.CallAsync(filePath,
                () => this._protocol.DeleteFileAsync(filePath.Value, cancellationToken));
        }

        await this._cache.RemoveAsync(CacheKey(filePath), cancellationToken);
        this._listings.Remove(filePath);
    }

    private Task DeleteRemoteTreeAsync(VirtualPath directory, CancellationToken cancellationToken)
    {
        // FTP has no recursive delete, so the listing is deleted entry by entry.
        async Task RemoveAsync(VirtualPath path, bool isDirectory)
        {
            if (!isDirectory)
            {
                await this.CallAsync(path,
                    () => this._protocol.DeleteFileAsync(path.Value, cancellationToken));
                return;
            }

            IReadOnlyList<RemoteItem> items;

            try
            {
                items = await this.CallAsync(path,
                    () => this._protocol.ListAsync(path.Value, cancellationToken));
            }
            catch (FileSystemException exception) when (exception.Error == FileSystemError.NotFound)
            {
                return;
            }

            foreach (var item in items)
            {
                await RemoveAsync(path.Combine(item.Name), item.IsDirectory);
            }

            await this.CallAsync(path,
                () => this._protocol.DeleteDirectoryAsync(path.Value, cancellationToken));
        }

        return RemoveAsync(directory, isDirectory: true);
    }

    private async Task MoveFileAsync(
        VirtualPath source,
        VirtualPath destination,
        FileSystemEntry sourceEntry,
        bool replaceFile,
        CancellationToken cancellationToken)
    {
        var sourceKey = CacheKey(source);
        var destinationKey = CacheKey(destination);
        OpenFile? openFile;

        using (this._openFilesLock.EnterScope())
        {
            this._openFiles.TryGetValue(source, out openFile);
        }

        if (openFile is null)
        {
            await this.CallAsync(source,
                () => this._protocol.RenameAsync(source.Value, destination.Value, replaceFile, cancellationToken));

            // Cached content for the destination is dropped first so the rename does not meet an
            // existing key and the replaced file's content is never reused.
            await this._cache.RemoveAsync(destinationKey, cancellationToken);
            await this._cache.RenameAsync(sourceKey, destinationKey, cancellationToken);

            this._listings.Remove(source);
            this._listings.Upsert(destination, sourceEntry with
            {
                Path = destination.Value,
                Name = destination.Name,
            });

            return;
        }

        await WithFileLockAsync(openFile, async () =>
        {
            // A file that was never uploaded has nothing to rename on the server. When replacing,
            // the server's copy at the destination is deleted, and the moved content reaches the
            // server when it is uploaded.
            if (openFile.ExistsRemotely)
            {
                await this.CallAsync(source,
                    () => this._protocol.RenameAsync(source.Value, destination.Value, replaceFile, cancellationToken));
            }
            else if (replaceFile)
            {
                await this.CallAsync(destination,
                    () => this._protocol.DeleteFileAsync(destination.Value, cancellationToken));
            }

            await this._cache.RemoveAsync(destinationKey, cancellationToken);
            await this._cache.RenameAsync(sourceKey, destinationKey, cancellationToken);

            // The file is re-keyed under the open-files lock, so other lookups see it under either
            // the old path or the new one, never both or neither.
            using (this._openFilesLock.EnterScope())
            {
                this._openFiles.Remove(source);
                this._openFiles[destination] = openFile;
                openFile.MoveTo(destination, destinationKey);
            }
        }, cancellationToken);

        this._listings.Remove(source);
        this._listings.Upsert(destination, ToEntry(openFile));
    }

    private async Task MoveDirectoryAsync(
        VirtualPath source, VirtualPath destination, CancellationToken cancellationToken)
    {
        List<OpenFile> openFiles;

        using (this._openFilesLock.EnterScope())
        {
            // Files are sorted by path so every directory move takes their locks in the same
            // order. Two moves over overlapping trees then cannot each hold a lock the other is
            // waiting for.
            openFiles = this._openFiles.Values
                .Where(file => file.Path.IsSameOrDescendantOf(source))
                .OrderBy(file => file.Path.Value, StringComparer.Ordinal)
                .ToList();
        }

        // Only locks actually acquired are recorded. If cancellation stops the loop partway, the
        // finally block releases exactly those and no others.
        var locked = new List<OpenFile>();

        try
        {
            foreach (var file in openFiles)
            {
                await file.Lock.WaitAsync(cancellationToken);
                locked.Add(file);
            }

            await this.CallAsync(source,
                () => this._protocol.RenameAsync(source.Value, destination.Value, false, cancellationToken));

            // The trailing separator keeps the prefix from matching a sibling whose name merely
            // starts with the same characters as the source directory.
            await this._cache.RenamePrefixAsync(CacheKey(source) + '/', CacheKey(destination) + '/', cancellationToken);

            using (this._openFilesLock.EnterScope())
            {
                foreach (var file in openFiles)
                {
                    // The part of the path below the source is kept and put under the destination.
                    // For example, source /a, destination /b and file /a/x/y give /b/x/y.
                    var path = VirtualPath.Parse(destination.Value + file.Path.Value[source.Value.Length..]);
                    this._openFiles.Remove(file.Path);
                    this._openFiles[path] = file;
                    file.MoveTo(path, CacheKey(path));
                }
            }
        }
        finally
        {
            foreach (var file in locked)
            {
                file.Lock.Release();
            }
        }

        this._listings.Remove(source);
        // Listings cached anywhere below the destination describe whatever was there before and
        // are dropped.
        this._listings.InvalidateTree(destination);
        this._listings.Upsert(destination, DirectoryEntry(destination, Now));
    }

    /// <summary>
    /// A file that exists only in the cache has no server-side properties, so it is refused until
    /// it has been uploaded.
    /// </summary>
    private async Task<VirtualPath> RequireUploadedFileAsync(string path, CancellationToken cancellationToken)
    {
        var filePath = VirtualPath.Parse(path);
        var entry = await this.GetEntryAsync(filePath, cancellationToken)
            ?? throw FileSystemException.NotFound(filePath.Value);

        if (entry.IsDirectory)
        {
            throw new FileSystemException(
                FileSystemError.NotSupported,
                string.Format(Strings.FolderHasNoProperties, filePath));
        }

        using (this._openFilesLock.EnterScope())
        {
            if (this._openFiles.TryGetValue(filePath, out var openFile) && !openFile.ExistsRemotely)
            {
                throw new FileSystemException(
                    FileSystemError.NotSupported,
                    string.Format(Strings.NotUploadedYet, filePath));
            }
        }

        return filePath;
    }

    private async Task RequireDirectoryAsync(VirtualPath directory, CancellationToken cancellationToken)
    {
        var entry = await this.GetEntryAsync(directory, cancellationToken)
            ?? throw FileSystemException.NotFound(directory.Value);

        if (!entry.IsDirectory)
        {
            throw FileSystemException.NotADirectory(directory.Value);
        }
    }

    private async Task<FileStream> GetContentAsync(OpenFile file, CancellationToken cancellationToken)
    {
        // The slow path holds the file's lock while EnsureContentAsync assigns the content,
        // and reads the field again afterwards so the stream just created is returned.
        if (file.Content is { } opened)
        {
            return opened;
        }

        await WithFileLockAsync(file, () => this.EnsureContentAsync(file, cancellationToken), cancellationToken);

        return file.Content!;
    }

    private async Task EnsureContentAsync(OpenFile file, CancellationToken cancellationToken)
    {
        if (file.Content is not null)
        {
            return;
        }

        var entry = await this._cache.GetAsync(file.ObjectKey, cancellationToken);

        // Cached content is used only if it belongs to the version the file was opened with and
        // the content file is still on disk.
        if (entry is not null
            && entry.IsCurrentFor(file.RemoteETag)
            && File.Exists(this._cache.GetContentPath(entry)))
        {
            if (entry.IsDirty && !file.IsDirty)
            {
                // A change that was never uploaded, possibly from an earlier session: it is
                // uploaded rather than replaced or lost. The cached content is used as it is;
                // downloading would discard it.
                this._logger.LogInformation(
                    "{Path} has local changes from an earlier session; they will be uploaded on close.", file.Path);

                file.MarkDirty(entry.LastModified);
            }
        }
        else if (!file.ExistsRemotely)
        {
            // A file that is not in the cache either has no content yet or its content was
            // discarded because the server's copy changed. Either way downloading is wrong:
            // the first has nothing to download, and the second would silently replace what
            // was written with an older copy.
            entry = await this._cache.GetOrCreateEntryAsync(file.ObjectKey, cancellationToken);
            await File.WriteAllBytesAsync(this._cache.GetContentPath(entry), [], cancellationToken);

            // Content that exists only locally has no server version.
            entry.ETag = null;
            entry.Size = 0;
            entry.LastModified = Now;
        }
        else
        {
            // There is no cached copy, or the one cached belongs to a different version
            // of the file than the one the listing reported. Either way the remote copy
            // is what the file is.
            var temporaryPath = this._cache.CreateTemporaryPath();

            try
            {
                var item = await this.CallAsync(file.Path,
                    () => this._protocol.DownloadAsync(file.Path.Value, temporaryPath, cancellationToken));

                entry = await this._cache.GetOrCreateEntryAsync(file.ObjectKey, cancellationToken);
                File.Move(temporaryPath, this._cache.GetContentPath(entry), overwrite: true);

                // A listing can go without a version, in which case the version is learned
                // here, from the download itself, and kept with the cache entry. The size is
                // taken from what was actually downloaded, because that is what the content is.
                var now = item.VersionToken is not null;

                entry.ETag = now ? item.VersionToken : file.RemoteETag;
                entry.Size = item.Size;
                entry.LastModified = now ? item.LastModified : file.LastModified;
                entry.IsDirty = false;

                if (now)
                {
                    file.RemoteETag = item.VersionToken;
                    file.LastModified = item.LastModified;
                }
            }
            finally
            {
                File.Delete(temporaryPath);
            }
        }

        entry.LastAccess = Now;
        await this._cache.UpdateAsync(entry, cancellationToken);

        file.Content = OpenContentStream(this._cache.GetContentPath(entry));
        file.Size = file.Content.Length;

        // Content of every open file is passed as pinned to trimming.
        await this._cache.TrimAsync(this.GetPinnedKeys(), cancellationToken);
    }

    private async Task ResizeContentAsync(OpenFile file, long length, CancellationToken cancellationToken)
    {
        if (file.Content is null && length == 0)
        {
            // Truncating a file that has no content yet only needs an empty cache entry;
            // the file is uploaded as empty when it is released.
            var entry = await this._cache.GetOrCreateEntryAsync(file.ObjectKey, cancellationToken);
            var path = this._cache.GetContentPath(entry);

            await File.WriteAllBytesAsync(path, [], cancellationToken);
            file.Content = OpenContentStream(path);
        }
        else
        {
            await this.EnsureContentAsync(file, cancellationToken);
            file.Content!.SetLength(length);
        }

        file.Size = length;
        // The file is marked dirty even when the length is unchanged, so it is uploaded on
        // release.
        await this.MarkDirtyAsync(file, cancellationToken);
    }

    private async Task MarkDirtyAsync(OpenFile file, CancellationToken cancellationToken)
    {
        file.MarkDirty(Now);

        var entry = await this._cache.GetOrCreateEntryAsync(file.ObjectKey, cancellationToken);

        // The flag is written only when it is still false.
        if (!entry.IsDirty)
        {
            entry.IsDirty = true;
            entry.LastModified = file.LastModified;
            entry.LastAccess = file.LastModified;
            await this._cache.UpdateAsync(entry, cancellationToken);
        }
    }

    private async Task UploadIfDirtyAsync(OpenFile file, CancellationToken cancellationToken)
    {
        // Nothing is uploaded for an unchanged file, a deleted file, or a file whose content was
        // never opened.
        if (!file.IsDirty || file.IsDeleted || file.Content is null)
        {
            return;
        }

        // The content is flushed so the file on disk holds everything written through the stream
        // before it is read for upload.
        await file.Content.FlushAsync(cancellationToken);

        var entry = await this._cache.GetOrCreateEntryAsync(file.ObjectKey, cancellationToken);

        var item = await this.CallAsync(file.Path,
            () => this._protocol.UploadAsync(this._cache.GetContentPath(entry), file.Path.Value, cancellationToken));

        // The date and the version come back from the server, because that is what the
        // file is afterwards.
        file.MarkClean(item.VersionToken ?? "", item.Size, item.LastModified);

        // The server reported no version (FTP): there is none, and a stale one from the
        // opening is no better.
        if (item.VersionToken is null)
        {
            file.RemoteETag = null;
        }

        entry.ETag = item.VersionToken;
        entry.Size = item.Size;
        entry.LastModified = item.LastModified;
        entry.LastAccess = Now;
        entry.IsDirty = false;

        await this._cache.UpdateAsync(entry, cancellationToken);
        this._listings.Upsert(file.Path, ToEntry(file));

        this._logger.LogDebug("Uploaded {Path} ({Size} bytes).", file.Path, item.Size);
    }

    private async Task ReleaseFileAsync(OpenFile file, CancellationToken cancellationToken)
    {
        using (this._openFilesLock.EnterScope())
        {
            file.HandleCount--;

            if (file.HandleCount > 0)
            {
                return;
            }
        }

        // Waiting for the lock is not cancellable, so the count check, the upload attempt and the
        // closing of the stream always run once the last handle is gone.
        await file.Lock.WaitAsync(CancellationToken.None);

        try
        {
            // The handle count is checked again under the file's lock because another open may
            // have happened between the decrement and acquiring the lock.
            if (file.HandleCount > 0)
            {
                // Someone opened the file while it was waiting to be released.
                return;
            }

            try
            {
                await this.UploadIfDirtyAsync(file, cancellationToken);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                this._logger.LogError(
                    exception,
                    "Uploading {Path} failed; the change stays in the cache and is retried on the next mount.", file.Path);
                // The failure is logged and then rethrown, so the caller still sees it. The stream
                // is closed by the finally block either way.
                throw;
            }
            finally
            {
                // The stream is closed even when the upload failed, so the file can be
                // opened again later without finding it still open.
                var delete = false;

                using (this._openFilesLock.EnterScope())
                {
                    // This is checked a third time because the file may have been reopened during
                    // the upload. In that case the stream and the registration stay as they are.
                    if (file.HandleCount == 0)
                    {
                        delete = true;

                        if (this._openFiles.TryGetValue(file.Path, out var current)
                            && ReferenceEquals(current, file))
                        {
                            this._openFiles.Remove(file.Path);
                        }
                    }
                }

                if (delete)
                {
                    await DisposeContentAsync(file);
                }
            }
        }
        finally
        {
            file.Lock.Release();
        }
    }

    private static async Task DisposeContentAsync(OpenFile file)
    {
        if (file.Content is not null)
        {
            // The field is cleared before disposal so that no caller picks up a stream that is
            // being disposed.
            var content = file.Content;
            file.Content = null;
            await content.DisposeAsync();
        }
    }

    private static FileStream OpenContentStream(string path)
    {
        // Sharing for write and delete lets the cache rename or remove the content file while it
        // is open, as happens when a file or directory is moved. With a buffer size of zero, every
        // write reaches the file, so Length reflects it at once.
        return new FileStream(path, new FileStreamOptions
        {
            Mode = FileMode.Open,
            Access = FileAccess.ReadWrite,
            Share = FileShare.ReadWrite | FileShare.Delete,
            Options = FileOptions.Asynchronous | FileOptions.RandomAccess,
            BufferSize = 0,
        });
    }

    private static async Task WithFileLockAsync(OpenFile file, Func<Task> action, CancellationToken cancellationToken)
    {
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

    private Task CallAsync(
        VirtualPath path, Func<Task> call)
    {
        // The bool result is a placeholder so that calls with and without a result share one error
        // mapping.
        return this.CallAsync<bool>(path, async () =>
        {
            await call();
            return true;
        });
    }

    private async Task<T> CallAsync<T>(VirtualPath path, Func<Task<T>> call)
    {
        try
        {
            return await call();
        }
        catch (Exception exception) when (exception is not OperationCanceledException and not FileSystemException)
        {
            this._logger.LogDebug(exception, "{Server} request for {Path} failed.", this._protocol.Description, path);
            throw new FileSystemException(
                FileSystemError.IoError,
                string.Format(Strings.StorageRequestFailed, path, exception.Message),
                exception);
        }
    }

    private HandleState GetHandle(FileHandle handle)
    {
        if (!this._handles.TryGetValue(handle.Value, out var state))
        {
            throw new FileSystemException(
                FileSystemError.InvalidHandle,
                string.Format(Strings.HandleNotOpen, handle));
        }

        return state;
    }

    private HandleState GetWritableHandle(FileHandle handle)
    {
        var state = this.GetHandle(handle);

        if (!state.CanWrite)
        {
            throw new FileSystemException(
                FileSystemError.AccessDenied,
                string.Format(Strings.HandleReadOnly, handle));
        }

        return state;
    }

    private void EnsureWritable()
    {
        if (this.IsReadOnly)
        {
            throw FileSystemException.ReadOnly();
        }
    }

    private void RequireReadable(VirtualPath path)
    {
        // The root is always readable. Other paths can be refused only when the protocol is
        // encrypted.
        if (!path.IsRoot && this._protocol.IsEncrypted && this._protocol.IsUnreadablePath(path.Value))
        {
            throw FileSystemException.Unreadable(path.Value);
        }
    }

    private bool IsOpen(VirtualPath path)
    {
        using (this._openFilesLock.EnterScope())
        {
            return this._openFiles.ContainsKey(path);
        }
    }

    private bool HasOpenFilesUnder(VirtualPath directory)
    {
        using (this._openFilesLock.EnterScope())
        {
            return this._openFiles.Keys.Any(path => path.IsSameOrDescendantOf(directory));
        }
    }

    private HashSet<string> GetPinnedKeys()
    {
        using (this._openFilesLock.EnterScope())
        {
            return this._openFiles.Values.Select(file => file.ObjectKey).ToHashSet(StringComparer.Ordinal);
        }
    }

    private static FileSystemEntry DirectoryEntry(VirtualPath path, DateTimeOffset lastModified)
    {
        // Directories carry size zero and no version.
        return new FileSystemEntry(path.Value, path.Name, true, 0, lastModified, null);
    }

    private static FileSystemEntry ToEntry(OpenFile file)
    {
        return new FileSystemEntry(
            file.Path.Value,
            file.Path.Name,
            false,
            file.Content?.Length ?? file.Size,
            file.LastModified,
            file.IsDirty ? null : file.RemoteETag);
    }

    /// <summary>
    /// Each handle records whether it was opened for writing. GetWritableHandle refuses writes
    /// through a handle that was not.
    /// </summary>
    private sealed record HandleState(OpenFile File, bool CanWrite);
}
