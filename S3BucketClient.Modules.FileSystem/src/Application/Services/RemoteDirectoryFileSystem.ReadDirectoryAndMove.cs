/*
 * Lists a directory's children and moves files or directories inside one bucket, keeping the
 * object store, the local cache, the directory listings and the open-file table in step. MoveAsync
 * checks both paths and settles any clash with an existing destination. It then hands off to
 * MoveDirectoryAsync or MoveFileAsync. Both move the remote objects first, then rename the cache
 * keys, then re-key the affected open files under the open-files lock, and update the listings
 * last. EnsureDirtyAsync marks an open file and its cache entry as modified.
 */
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Modules.FileSystem.Domain.Entities;
using S3BucketClient.Modules.FileSystem.Domain.ValueObjects;
using S3BucketClient.Modules.FileSystem.Resources;
using S3BucketClient.Shared.Cryptography.Contracts;
using S3BucketClient.Shared.Persistence.Contracts;

namespace S3BucketClient.Modules.FileSystem.Application.Services;

/// <summary>
/// Exposes an arbitrary bucket directory as <see cref="IBucketFileSystem"/>.
/// </summary>
public sealed partial class RemoteDirectoryFileSystem : IBucketFileSystem, IAsyncDisposable
{
    /// <summary>
    /// Reads the children of the directory, ordered by name.
    /// </summary>
    public async Task<IReadOnlyList<FileSystemEntry>> ReadDirectoryAsync(
        string path, CancellationToken cancellationToken = default)
    {
        VirtualPath directory = VirtualPath.Parse(path);
        // RequireDirectoryAsync checks the path is a directory, but GetChildrenAsync can still
        // return null, which is reported as NotFound.
        await RequireDirectoryAsync(directory, cancellationToken);
        // Ordinal ordering is case-sensitive by code point, so "B" sorts before "a".
        return ((await GetChildrenAsync(directory, cancellationToken))
                ?? throw FileSystemException.NotFound(directory.Value)).Values
            .OrderBy(child => child.Name, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// The in-memory file is stamped dirty on every call. The cache entry is written only on its
    /// first clean-to-dirty change, so repeated writes cost one cache update.
    /// </summary>
    private async Task EnsureDirtyAsync(OpenFile file, CancellationToken cancellationToken)
    {
        file.MarkDirty(Now);
        CachedObject cacheEntry = await _cache.GetOrCreateEntryAsync(file.ObjectKey, cancellationToken);
        if (!cacheEntry.IsDirty)
        {
            cacheEntry.IsDirty = true;
            // These values come from the file after MarkDirty, so the cache shows the same
            // timestamp.
            cacheEntry.LastModified = file.LastModified;
            cacheEntry.LastAccess = file.LastModified;
            await _cache.UpdateAsync(cacheEntry, cancellationToken);
        }
    }

    /// <summary>
    /// Moves a file or directory inside the same bucket.
    /// </summary>
    public async Task MoveAsync(
        string sourcePath,
        string destinationPath,
        bool replaceExisting,
        CancellationToken cancellationToken = default)
    {
        EnsureWritable();
        VirtualPath source = VirtualPath.Parse(sourcePath);
        VirtualPath destination = VirtualPath.Parse(destinationPath);
        // Root is refused before the readability checks run.
        if (source.IsRoot || destination.IsRoot)
        {
            throw new FileSystemException(FileSystemError.AccessDenied, Strings.RootCannotBeMoved);
        }

        RequireReadable(source);
        RequireReadable(destination);
        // Moving onto itself is a no-op, but it is checked only after validation, so invalid paths
        // still throw.
        if (source == destination)
        {
            return;
        }

        // For example, moving /a to /a/b is refused here. The equal case never reaches this check,
        // because it already returned above.
        if (destination.IsSameOrDescendantOf(source))
        {
            throw new FileSystemException(
                FileSystemError.Conflict,
                string.Format(Strings.CannotMoveIntoItself, source));
        }

        FileSystemEntry? entry = await GetEntryAsync(source, cancellationToken)
            ?? throw FileSystemException.NotFound(source.Value);
        // The destination's parent must already exist as a directory. Moves never create missing
        // parents.
        await RequireDirectoryAsync(destination.Parent, cancellationToken);
        bool replaced = false;
        FileSystemEntry? existing = await GetEntryAsync(destination, cancellationToken);
        if (existing is not null)
        {
            if (!replaceExisting)
            {
                throw FileSystemException.AlreadyExists(destination.Value);
            }

            // A file cannot replace a directory, and a directory cannot replace a file.
            if (!entry.IsDirectory && existing.IsDirectory)
            {
                throw FileSystemException.IsADirectory(destination.Value);
            }

            if (entry.IsDirectory && !existing.IsDirectory)
            {
                throw FileSystemException.NotADirectory(destination.Value);
            }

            // An existing directory or an open destination file is deleted first. A closed
            // destination file is left for the store move to overwrite, signalled by replaced.
            if (existing.IsDirectory)
            {
                await DeleteDirectoryAsync(destination.Value, cancellationToken);
            }
            else if (IsOpen(destination))
            {
                await DeleteFileCoreAsync(destination, cancellationToken);
            }
            else
            {
                replaced = true;
            }
        }

        if (entry.IsDirectory)
        {
            await MoveDirectoryAsync(source, destination, cancellationToken);
        }
        else
        {
            await MoveFileAsync(source, destination, entry, replaced, cancellationToken);
        }
    }

    private async Task MoveDirectoryAsync(
        VirtualPath source, VirtualPath destination, CancellationToken cancellationToken)
    {
        List<OpenFile> files;
        using (_openFilesLock.EnterScope())
        {
            // The trailing "/" keeps a sibling such as /ab from matching when the source is /a.
            // Path ordering gives a fixed order in which the per-file locks are taken.
            files = _openFiles.Values
                .Where(file => file.Path.Value.StartsWith(source.Value + "/", StringComparison.Ordinal))
                .OrderBy(file => file.Path.Value, StringComparer.Ordinal).ToList();
        }

        // Only locks actually taken are recorded, so a cancelled WaitAsync part-way through
        // releases exactly those in finally.
        var acquired = new List<OpenFile>();
        try
        {
            foreach (OpenFile file in files)
            {
                await file.Lock.WaitAsync(cancellationToken);
                acquired.Add(file);
            }

            await CallAsync(source, async () => await _objectStore.MoveDirectoryAsync(
                await ConnectionIdAsync(), _driver, source.Value, destination.Value,
                recursive: true, cancellationToken));
            // The trailing "/" limits the rename to keys under the directory.
            await _cache.RenamePrefixAsync($"{CacheKey(source)}/", $"{CacheKey(destination)}/", cancellationToken);
            using (_openFilesLock.EnterScope())
            {
                foreach (OpenFile file in files)
                {
                    // With source /a, destination /b and open file /a/x/y.txt, the suffix is
                    // /x/y.txt and the new path is /b/x/y.txt.
                    var suffix = file.Path.Value[source.Value.Length..];
                    var moved = VirtualPath.Parse(destination.Value + suffix);
                    _openFiles.Remove(file.Path);
                    _openFiles[moved] = file;
                    file.MoveTo(moved, CacheKey(moved));
                }
            }
        }
        finally
        {
            foreach (OpenFile file in acquired)
            {
                file.Lock.Release();
            }
        }

        // The old subtree's listings are dropped, cached listings under the destination are
        // invalidated, and the destination is recorded as a directory dated now.
        _listings.Remove(source);
        _listings.InvalidateTree(destination);
        _listings.Upsert(destination, DirectoryEntry(destination, Now));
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
        using (_openFilesLock.EnterScope())
        {
            // The open-file table is read only under its lock.
            _openFiles.TryGetValue(source, out openFile);
        }

        // With no open handle, the listing entry is copied from sourceEntry with only its path and
        // name changed.
        if (openFile is null)
        {
            await CallAsync(source, async () => await _objectStore.MoveAsync(
                await ConnectionIdAsync(), _driver, source.Value, destination.Value, replaceFile, cancellationToken));
            // Any cached entry for the destination is dropped before the rename, so the source's
            // entry takes its key.
            await _cache.RemoveAsync(destinationKey, cancellationToken);
            await _cache.RenameAsync(sourceKey, destinationKey, cancellationToken);
            _listings.Remove(source);
            _listings.Upsert(destination, sourceEntry with { Path = destination.Value, Name = destination.Name });
            return;
        }

        await WithFileLockAsync(openFile, async () =>
        {
            // Under the file lock, a live handle's reader is disposed and any pending write is
            // finalized before the remote object moves.
            await EnsureReadyAsync(openFile, cancellationToken);
            await openFile.Guard.WaitAsync(cancellationToken);
            try
            {
                if (!openFile.IsHandleClosedLocked)
                {
                    if (openFile.Read is not null)
                    {
                        await DisposeReadAsync(openFile);
                    }

                    if (openFile.Write is not null)
                    {
                        await FinalizeStorageAsync(openFile, cancellationToken);
                    }
                }
            }
            finally
            {
                openFile.Guard.Release();
            }

            await CallAsync(source, async () => await _objectStore.MoveAsync(
                await ConnectionIdAsync(), _driver, source.Value, destination.Value, replaceFile, cancellationToken));
            await _cache.RemoveAsync(destinationKey, cancellationToken);
            await _cache.RenameAsync(sourceKey, destinationKey, cancellationToken);
            // The table re-key and the file's own path update happen together under the lock.
            using (_openFilesLock.EnterScope())
            {
                _openFiles.Remove(source);
                _openFiles[destination] = openFile;
                openFile.MoveTo(destination, destinationKey);
            }
        }, cancellationToken);

        _listings.Remove(source);
        // The listing entry is built from the open file's current state rather than from
        // sourceEntry, since a pending write may have just been finalized.
        _listings.Upsert(destination, ToEntry(openFile!));
    }
}
