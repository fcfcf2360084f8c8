/*
 * Deletes files and directory trees on the remote side while keeping the local open-file table,
 * content cache and listings consistent, and also handles shutdown and one-off downloads. A file
 * delete first detaches any open handle under that file's lock, then deletes remotely only if the
 * file exists there, and finally drops its cache entry and listing. A directory delete is refused
 * while files beneath it are open, and otherwise walks the remote tree depth first. Shutdown takes
 * a snapshot of the open-file table and clears it, uploads changed files, releases their content,
 * then disposes the protocol and optionally clears the cache.
 */
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using S3BucketClient.Modules.FileSystem.Application.Abstractions;
using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Modules.FileSystem.Domain.Entities;
using S3BucketClient.Modules.FileSystem.Domain.ValueObjects;
using S3BucketClient.Modules.FileSystem.Resources;
using S3BucketClient.Shared.Persistence;

namespace S3BucketClient.Modules.FileSystem.Application.Services;

/// <summary>
/// A file system on top of a remote directory, with local copies of files kept in a content cache.
/// </summary>
[System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Failure reporting across the remote boundary.")]
public sealed partial class RemoteDirectoryFileSystem : IBucketFileSystem, IAsyncDisposable
{
    private async Task DeleteFileCoreAsync(VirtualPath filePath, CancellationToken cancellationToken)
    {
        OpenFile? openFile;
        // Starts true because a file that isn't open has no local record saying otherwise, so the
        // server delete is attempted.
        var existsRemotely = true;
        using (_openFilesLock.EnterScope())
        {
            _ = _openFiles.TryGetValue(filePath, out openFile);
        }

        if (openFile is not null)
        {
            await WithFileLockAsync(openFile, () =>
            {
                // A file created here and never uploaded has nothing on the server to delete.
                existsRemotely = openFile.ExistsRemotely;
                using (_openFilesLock.EnterScope())
                {
                    // The identity check removes the entry only if the table still holds this same
                    // OpenFile, leaving a newer open of the same path untouched.
                    if (_openFiles.TryGetValue(filePath, out var current) && ReferenceEquals(current, openFile))
                    {
                        _ = _openFiles.Remove(filePath);
                    }
                }

                return Task.CompletedTask;
            }, cancellationToken);

            // Repeating the identity-checked removal does nothing when the callback already
            // removed the entry or another OpenFile now owns the path.
            using (_openFilesLock.EnterScope())
            {
                if (_openFiles.TryGetValue(filePath, out var current) && ReferenceEquals(current, openFile))
                {
                    _ = _openFiles.Remove(filePath);
                }
            }
        }

        if (existsRemotely)
        {
            await CallAsync(filePath, () => _protocol.DeleteAsync(filePath.ToRemotePath(), cancellationToken));
        }

        // Cache and listing are cleared even for a file that never reached the server, so no stale
        // local copy survives the delete.
        await _cache.RemoveAsync(CacheKey(filePath), cancellationToken);
        _ = _listings.Remove(filePath);
    }

    private async Task DeleteRemoteTreeAsync(
        VirtualPath directory,
        CancellationToken cancellationToken)
    {
        // For a/b/c.txt this lists a, recurses into a/b, deletes a/b/c.txt, deletes a/b and then
        // deletes a, so children always go before their parent.
        var items = await CallAsync(directory, () => _protocol.ListAsync(directory.ToRemotePath(), cancellationToken));

        foreach (var item in items)
        {
            var child = directory.Combine(item.Name);
            if (item.IsDirectory)
            {
                await DeleteRemoteTreeAsync(child, cancellationToken);
            }
            else
            {
                await CallAsync(child, () => _protocol.DeleteAsync(child.ToRemotePath(), cancellationToken));
            }
        }

        // Runs only after every listed child has been deleted, so the directory is empty by this
        // point.
        await CallAsync(directory, () => _protocol.DeleteAsync(directory.ToRemotePath(), cancellationToken));
    }

    private async Task DeleteEntryAsync(string path, CancellationToken cancellationToken)
    {
        EnsureWritable();
        var virtualPath = VirtualPath.Parse(path);
        if (virtualPath.IsRoot)
        {
            throw new FileSystemException(FileSystemError.Unsupported, Strings.RootCannotBeDeleted);
        }

        // A missing entry fails with NotFound before the readability check.
        var entry = await GetEntryAsync(virtualPath, cancellationToken) ?? throw FileSystemException.NotFound(virtualPath.Value);
        RequireReadable(virtualPath);

        if (entry.IsDirectory)
        {
            // The whole delete is refused before any remote call is made when any file beneath
            // this directory is open.
            if (HasOpenFilesUnder(virtualPath))
            {
                throw new FileSystemException(FileSystemError.DirectoryContainsOpenFiles, string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.ContainsOpenFiles, virtualPath));
            }

            await DeleteRemoteTreeAsync(virtualPath, cancellationToken);
            // The trailing slash limits the prefix to entries inside the directory, so deleting
            // a/b does not remove the cached copy of a sibling such as a/bc.
            await _cache.RemovePrefixAsync($"{CacheKey(virtualPath)}/", cancellationToken);
            _ = _listings.Remove(virtualPath);
        }
        else
        {
            await DeleteFileCoreAsync(virtualPath, cancellationToken);
        }
    }

    private async Task CloseAllCoreAsync()
    {
        List<OpenFile> files;
        using (_openFilesLock.EnterScope())
        {
            // Uploads run outside the table lock, each under its own file lock. The table is
            // cleared now so that no other caller can look up these files.
            files = [.. _openFiles.Values];
            _openFiles.Clear();
        }

        foreach (var file in files)
        {
            try
            {
                try
                {
                    // Only changed files are uploaded. CancellationToken.None keeps the shutdown
                    // uploads from being cut short; a failure is logged and the loop moves on.
                    await WithFileLockAsync(file, () => UploadIfDirtyAsync(file, CancellationToken.None), CancellationToken.None);
                }
                catch (Exception exception)
                {
                    _logger.LogError(exception, "Uploading {Path} while closing the file system failed; the change stays in the cache.", file.Path);
                }
            }
            finally
            {
                // The content stream is released whether the upload succeeded or failed.
                await DisposeContentAsync(file);
            }
        }

        _handles.Clear();
        // The protocol is disposed only after every upload attempt, since those uploads go through
        // it.
        await _protocol.DisposeAsync();

        if (_clearCacheOnDispose)
        {
            try
            {
                // A failure here is only logged, so shutdown still completes.
                await _cache.ClearCleanAsync(CancellationToken.None);
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "Clearing the content cache failed.");
            }
        }
    }

    private static async Task DisposeContentAsync(OpenFile file)
    {
        if (file.Content is FileStream stream)
        {
            // Content is cleared before disposal so the OpenFile never refers to a disposed
            // stream. Content that isn't a FileStream is left as it is.
            file.Content = null;
            await stream.DisposeAsync();
        }
    }

    /// <summary>
    /// Downloads one remote file straight to localPath. It refuses the root, open files,
    /// directories and missing entries before any transfer starts.
    /// </summary>
    private async Task CacheAsync(
        string path,
        string localPath,
        IProgress<long>? progress,
        CancellationToken cancellationToken)
    {
        var filePath = VirtualPath.Parse(path);
        if (filePath.IsRoot)
        {
            throw FileSystemException.IsADirectory(filePath.Value);
        }

        if (IsOpen(filePath))
        {
            throw new FileSystemException(FileSystemError.Unsupported, string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.FileIsOpen, filePath));
        }

        var entry = await GetEntryAsync(filePath, cancellationToken) ?? throw FileSystemException.NotFound(filePath.Value);
        if (entry.IsDirectory)
        {
            throw FileSystemException.IsADirectory(filePath.Value);
        }

        RequireReadable(filePath);

        var item = await CallAsync(filePath, () => _protocol.DownloadAsync(filePath.ToRemotePath(), localPath, cancellationToken));
        // Progress is reported once, with the downloaded item's full size after the transfer ends,
        // not step by step.
        progress?.Report(item.Size);
    }
}
