using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using S3BucketClient.Modules.FileSystem.Application.Abstractions;
using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Modules.FileSystem.Domain.Entities;
using S3BucketClient.Modules.FileSystem.Domain.ValueObjects;
using S3BucketClient.Modules.FileSystem.Resources;

namespace S3BucketClient.Modules.FileSystem.Application.Services;

/// <summary>
/// The file system over a remote server. Listings, entries and metadata come from the protocol adapter; file content
/// is kept in a local cache scoped to the connection.
/// </summary>
public sealed partial class RemoteDirectoryFileSystem : IBucketFileSystem, IAsyncDisposable
{
    /// <summary>
    /// Fetches the directory listing from the server and turns every item into an entry keyed by its name.
    /// </summary>
    private async Task<Dictionary<string, FileSystemEntry>> FetchChildrenAsync(VirtualPath directory, CancellationToken cancellationToken)
    {
        var items = await CallAsync(directory, () => _protocol.ListAsync(_context, directory.Value, cancellationToken));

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
                // A name the server can hold but a path here cannot.
                _logger.LogDebug("Skipping {Name} in {Directory}: not a valid file name here.", item.Name, directory);
                // Skipped items are absent from the listing, so GetEntryAsync returns null for
                // them.
                continue;
            }

            var entry = item.IsDirectory ? DirectoryEntry(path, item.LastModified) : new FileSystemEntry(path.Value, item.Name, IsDirectory: false, item.Size, item.LastModified, item.VersionToken);
            // If the server lists the same name twice, the later item replaces the earlier one.
            children[item.Name] = _protocol.IsEncrypted && _protocol.IsUnreadablePath(path.Value) ? entry with { IsUnreadable = true } : entry;
        }

        return children;
    }

    /// <summary>
    /// The children of a directory, from the cached listing when there is one, together with the files opened in it.
    /// <c>null</c> when the path is not a known directory.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, FileSystemEntry>?> SynthesizeListingAsync(VirtualPath directory, CancellationToken cancellationToken)
    {
        Dictionary<string, FileSystemEntry> children;
        if (_listings.TryGet(directory, out var cached))
        {
            // A copy, so the open files merged in below never end up in the cached listing.
            children = new Dictionary<string, FileSystemEntry>(cached, StringComparer.Ordinal);
        }
        else
        {
            // The directory's own entry comes from its parent's listing, which walks up to the
            // root. The root has no parent and is always a directory. A missing path or a file
            // yields null.
            if (!directory.IsRoot && await GetEntryAsync(directory, cancellationToken) is not { IsDirectory: true })
            {
                return null;
            }

            children = await FetchChildrenAsync(directory, cancellationToken);
            // Only the server's items are cached; open files are added fresh on every call, so
            // they always reflect their current state.
            _listings.Set(directory, children.Values);
        }

        lock (_openFilesLock)
        {
            foreach (var file in _openFiles.Values)
            {
                if (file.Path.Parent == directory && !file.IsDeleted)
                {
                    // Open files replace any server item with the same name, and show up even
                    // before they exist remotely. Deleted ones stay hidden.
                    children[file.Path.Name] = ToEntry(file);
                }
            }
        }

        return children;
    }

    /// <summary>
    /// Everything basic of one object without downloading it.
    /// </summary>
    private async Task<FileSystemEntry?> GetEntryAsync(VirtualPath path, CancellationToken cancellationToken)
    {
        if (path.IsRoot)
        {
            return DirectoryEntry(path, _mountedAt);
        }

        lock (_openFilesLock)
        {
            // An open file answers before the server listing, so local size and dirty state take
            // precedence.
            if (_openFiles.TryGetValue(path, out var open))
            {
                return ToEntry(open);
            }
        }

        var children = await GetChildrenAsync(path.Parent, cancellationToken);
        return children != null && children.TryGetValue(path.Name, out var entry) ? entry : null;
    }

    /// <summary>
    /// Metadata without downloading the content. Fails when the server returns none.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, string>> GetMetadataAsync(VirtualPath path, CancellationToken cancellationToken)
    {
        var filePath = await RequireUploadedFileAsync(path, cancellationToken);
        return await CallAsync(filePath, () => _protocol.GetSystemPropertiesAsync(_context, filePath.Value, cancellationToken))
               ?? throw new FileSystemException(FileSystemError.ListingFailed, Strings.FileServerNoMetadata);
    }

    /// <summary>
    /// Pulls the content into the local cache when it is not there yet. A cached copy is trusted only while the server
    /// still reports the version it was downloaded at - otherwise the cache is refreshed. Unsynced local changes from
    /// an earlier session mark the file dirty.
    /// </summary>
    private async Task EnsureContentAsync(OpenFile file, CancellationToken cancellationToken)
    {
        if (file.Content is not null)
        {
            return;
        }

        var entry = await _cache.GetAsync(file.ObjectKey, cancellationToken);
        // The cache is used only when the version matches and the content file is still on disk.
        // Otherwise the content is downloaded again.
        if (entry is not null && entry.IsCurrentFor(file.RemoteETag) && File.Exists(_cache.GetContentPath(entry)))
        {
            // A file already marked dirty keeps its own modification time.
            if (entry.IsDirty && !file.IsDirty)
            {
                _logger.LogInformation("{Path} has local changes from an earlier session; they will be uploaded on close.", file.Path);
                file.MarkDirty(entry.LastModified);
            }
        }
        else if (file.ExistsRemotely)
        {
            var temporaryPath = _cache.CreateTemporaryPath();
            try
            {
                var info = await CallAsync(file.Path, () => _protocol.DownloadAsync(_context, file.Path.Value, temporaryPath, cancellationToken));

                entry = await _cache.GetOrCreateEntryAsync(file.ObjectKey, cancellationToken);
                // The download lands in a temporary file first, so a failed or cancelled transfer
                // never leaves partial content at the cache path.
                File.Move(temporaryPath, _cache.GetContentPath(entry), overwrite: true);

                // Without a version from the download, the ETag already known stands.
                var remoteChanged = info.VersionToken is not null;
                // If the server reports no version, the cache keeps the ETag the file already had,
                // so the next open still counts it as current.
                entry.ETag = remoteChanged ? info.VersionToken : file.RemoteETag;
                entry.Size = info.Size;
                entry.LastModified = remoteChanged ? info.LastModified : file.LastModified;
                entry.IsDirty = false;

                if (remoteChanged)
                {
                    file.RemoteETag = info.VersionToken;
                    file.LastModified = info.LastModified;
                }
            }
            finally
            {
                // After a successful move the temporary file is already gone, and deleting a
                // missing file does not throw.
                File.Delete(temporaryPath);
            }
        }
        else
        {
            // New object: nothing to download.
            entry = await _cache.GetOrCreateEntryAsync(file.ObjectKey, cancellationToken);
            // An empty file lets the content stream open. The null ETag means there is no server
            // version yet.
            await File.WriteAllBytesAsync(_cache.GetContentPath(entry), [], cancellationToken);
            entry.ETag = null;
            entry.Size = 0;
            entry.LastModified = Now;
        }

        entry.LastAccess = Now;
        await _cache.UpdateAsync(entry, cancellationToken);

        file.Content = OpenContentStream(_cache.GetContentPath(entry));
        file.Size = file.Content.Length;
        await _cache.TrimAsync(GetPinnedKeys(), cancellationToken);
    }

    /// <summary>
    /// The file's content stream, loaded under the file's lock when it is not open yet.
    /// </summary>
    private async Task<FileStream> OpenContentForOperationAsync(OpenFile file, CancellationToken cancellationToken)
    {
        if (file.Content is { } content)
        {
            return content;
        }

        // EnsureContentAsync checks Content again under the lock, so when two callers race past
        // the check above, only one downloads.
        await WithFileLockAsync(file, () => EnsureContentAsync(file, cancellationToken), cancellationToken);
        return file.Content!;
    }
}
