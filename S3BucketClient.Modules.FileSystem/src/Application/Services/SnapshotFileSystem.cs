/*
 * Presents a bucket prefix as a read-only file system frozen at an instant, by listing object
 * versions and keeping, per key, the newest one dated on or before that instant. Paths resolve
 * from the root downwards, and each directory's children come from one cached listing that
 * concurrent callers share. Folders come from common prefixes and are each checked for a key that
 * was live at the instant. Opening a file registers a per-path record with a handle count, the
 * first read downloads that version to a local file, and closing the last handle deletes it.
 * Mutating calls throw a read-only error, and storage failures go through one translating wrapper.
 */
namespace S3BucketClient.Modules.FileSystem.Application.Services;

using System.Collections.Concurrent;
using Domain.Services;
using Domain.ValueObjects;
using Abstractions;
using Contracts;
using Microsoft.Extensions.Logging;
using Resources;

/// <summary>
/// A read-only view of a prefix as it was at an instant: the newest version of every object that
/// existed on or before the instant, and the folders that existed then.
/// Objects deleted before the instant, and everything uploaded since, are invisible.
/// </summary>
public sealed class SnapshotFileSystem(
    string volumeLabel,
    IObjectStorageClient storage,
    ObjectKeyMapper mapper,
    DateTimeOffset pointInTime,
    string contentDirectory,
    ILogger<SnapshotFileSystem> logger) : IBucketFileSystem
{
    private readonly IObjectStorageClient _storage = storage;
    private readonly ObjectKeyMapper _mapper = mapper;
    private readonly string _contentDirectory = contentDirectory;
    private readonly ILogger<SnapshotFileSystem> _logger = logger;
    /// <summary>
    /// Per directory, a lazily started listing task, so concurrent lookups of one directory share a
    /// single load; a listing stays cached for the snapshot's lifetime unless its load faults.
    /// </summary>
    private readonly ConcurrentDictionary<VirtualPath, Lazy<Task<IReadOnlyDictionary<string, SnapshotEntry>>>> _listings = [];
    /// <summary>
    /// Maps handle numbers to the shared file record; reads look handles up here without taking the
    /// open-files lock.
    /// </summary>
    private readonly ConcurrentDictionary<ulong, SnapshotFile> _handles = [];
    /// <summary>
    /// One record per open path, guarded by _openFilesLock together with each record's HandleCount.
    /// </summary>
    private readonly Dictionary<VirtualPath, SnapshotFile> _openFiles = [];
    private readonly Lock _openFilesLock = new();
    /// <summary>
    /// Incremented atomically before use, so the first handle issued is 1.
    /// </summary>
    private long _nextHandle;

    public string VolumeLabel { get; } = volumeLabel;
    public DateTimeOffset PointInTime { get; } = pointInTime;
    public bool IsReadOnly => true;

    public FileSystemFeatures Features => _storage.IsEncrypted
        ? FileSystemFeatures.Encrypted
        : FileSystemFeatures.None;

    /// <summary>
    /// The listing and version access of the bucket behind this snapshot.
    /// </summary>
    internal IObjectStorageClient Storage => _storage;

    public Task<FileSystemEntry> GetEntryAsync(string path, CancellationToken cancellationToken)
    {
        // Resolves through the private overload, which yields null when the path or any of its
        // ancestors is absent from the snapshot.
        return GetEntryAsync(VirtualPath.Parse(path), cancellationToken);
    }

    public async Task<IReadOnlyList<FileSystemEntry>> ListDirectoryAsync(
        string path, CancellationToken cancellationToken)
    {
        var directory = VirtualPath.Parse(path);
        // The root always resolves as a folder; any other path needs every ancestor to resolve as
        // a folder, else it is not found.
        var entry = await GetEntryAsync(directory, cancellationToken)
            ?? throw FileSystemException.NotFound(directory.Value);
        if (!entry.IsDirectory)
        {
            throw FileSystemException.NotADirectory(directory.Value);
        }

        // The lookup above loaded the parent's listing; this loads or reuses the directory's own.
        // Names sort ordinally, so "B" comes before "a".
        var children = await GetChildrenAsync(directory, cancellationToken);
        return children.Values
            .Select(child => child.Entry)
            .OrderBy(child => child.Name, StringComparer.Ordinal)
            .ToList();
    }

    public async Task<FileHandle> OpenFileAsync(
        string path, FileOpenOptions options, CancellationToken cancellationToken)
    {
        // Only plain opens of an existing file are accepted; write access or any other open mode
        // is refused before the path is resolved.
        if (options.Write || options.Mode != FileOpenMode.Open)
        {
            throw FileSystemException.ReadOnly();
        }

        var filePath = VirtualPath.Parse(path);
        var entry = await GetSnapshotEntryAsync(filePath, cancellationToken)
            ?? throw FileSystemException.NotFound(filePath.Value);
        // Folders carry no version id, which is how they are told apart from files here.
        if (entry.VersionId is null)
        {
            throw FileSystemException.IsADirectory(filePath.Value);
        }

        SnapshotFile file;
        // Finding or creating the record and raising its count happen under one lock, so a
        // concurrent close cannot dispose a record this open is about to share.
        using (_openFilesLock.EnterScope())
        {
            if (!_openFiles.TryGetValue(filePath, out var existing))
            {
                existing = new SnapshotFile(filePath, entry);
                _openFiles[filePath] = existing;
            }
            // Two opens of one path give two handles but one record, so that version is downloaded
            // at most once while any handle stays open.
            existing.HandleCount++;
            file = existing;
        }

        var handle = new FileHandle((ulong)Interlocked.Increment(ref _nextHandle));
        _handles[handle.Value] = file;
        return handle;
    }

    public FileSystemEntry GetOpenFileEntry(FileHandle handle) => GetHandle(handle).Entry.Entry;

    public async Task<int> ReadAsync(
        FileHandle handle, long offset, Memory<byte> buffer, CancellationToken cancellationToken)
    {
        var file = GetHandle(handle);
        // The content is downloaded on the first read through any handle of the path, not when the
        // file is opened.
        var stream = await GetContentAsync(file, cancellationToken);
        var total = 0;
        // Loops because a positional read may return fewer bytes than asked, and stops at end of
        // file. For example, a 10-byte file read at offset 6 into an 8-byte buffer returns 4.
        while (total < buffer.Length)
        {
            // Positional reads keep no shared stream position, so reads through different handles
            // of one record do not interfere.
            var read = await RandomAccess.ReadAsync(stream.SafeFileHandle, buffer[total..], offset + total, cancellationToken);
            if (read == 0)
            {
                break;
            }
            total += read;
        }
        return total;
    }

    public Task<int> WriteAsync(FileHandle handle, long offset, ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
        throw FileSystemException.ReadOnly();
    }

    public Task SetLengthAsync(FileHandle handle, long length, CancellationToken cancellationToken)
    {
        throw FileSystemException.ReadOnly();
    }

    public Task FlushAsync(FileHandle handle, CancellationToken cancellationToken)
    {
        // Only checks that the handle is open; nothing is ever buffered for writing.
        GetHandle(handle);
        return Task.CompletedTask;
    }

    public async Task CloseAsync(FileHandle handle, CancellationToken cancellationToken)
    {
        // Removing the handle first makes a second close of it fail as an invalid handle instead
        // of lowering the count twice.
        if (!_handles.TryRemove(handle.Value, out var file))
        {
            throw new FileSystemException(FileSystemError.InvalidHandle, string.Format(Strings.HandleNotOpen, handle));
        }

        using (_openFilesLock.EnterScope())
        {
            file.HandleCount--;
            if (file.HandleCount > 0)
            {
                return;
            }
            // The last handle removes the record under the lock; disposal happens afterwards,
            // outside the lock, because it awaits.
            _openFiles.Remove(file.Path);
        }
        await file.DisposeAsync();
    }

    public Task CreateDirectoryAsync(string path, CancellationToken cancellationToken)
    {
        throw FileSystemException.ReadOnly();
    }

    public Task DeleteFileAsync(string path, CancellationToken cancellationToken)
    {
        throw FileSystemException.ReadOnly();
    }

    public Task DeleteDirectoryAsync(string path, CancellationToken cancellationToken)
    {
        throw FileSystemException.ReadOnly();
    }

    public Task MoveAsync(string sourcePath, string destinationPath, bool replaceExisting, CancellationToken cancellationToken)
    {
        throw FileSystemException.ReadOnly();
    }

    public Task<ObjectAccessControl?> GetAccessControlAsync(string path, CancellationToken cancellationToken)
    {
        throw new FileSystemException(FileSystemError.NotSupported, Strings.SnapshotHasNoProperties);
    }

    public Task SetAccessControlAsync(string path, ObjectAccessControl accessControl, CancellationToken cancellationToken)
    {
        throw FileSystemException.ReadOnly();
    }

    public Task<IReadOnlyDictionary<string, string>?> GetMetadataAsync(string path, CancellationToken cancellationToken)
    {
        throw new FileSystemException(FileSystemError.NotSupported, Strings.SnapshotHasNoProperties);
    }

    public Task SetMetadataAsync(string path, IReadOnlyDictionary<string, string> metadata, CancellationToken cancellationToken)
    {
        throw FileSystemException.ReadOnly();
    }

    public Task<ShareLink?> CreateShareLinkAsync(string path, ShareLinkRequest request, CancellationToken cancellationToken)
    {
        throw new FileSystemException(FileSystemError.NotSupported, Strings.SnapshotHasNoProperties);
    }

    /// <summary>
    /// The versioning state of the bucket behind this snapshot.
    /// </summary>
    public async Task<BucketVersioning> GetVersioningAsync(string path, CancellationToken cancellationToken)
    {
        // Wrapped so storage errors become file system errors reported against the given path; the
        // path does not select what is queried.
        return await StorageCallAsync(
            VirtualPath.Parse(path),
            () => _storage.GetVersioningAsync(cancellationToken));
    }

    /// <summary>
    /// Copies a version of a file to a local file, through a temporary file that takes its place
    /// once the download is complete. The download goes inside the guarded call so that its
    /// failures are translated like any other.
    /// </summary>
    public async Task DownloadVersionAsync(
        string path, string versionId, string localPath, CancellationToken cancellationToken)
    {
        var filePath = VirtualPath.Parse(path);
        // The local path is only replaced once the download has completed, so a failed download
        // never leaves a partial file there.
        var temporaryPath = localPath + ".part";
        try
        {
            await StorageCallAsync(filePath, () => _storage.DownloadVersionAsync(
                _mapper.ToFileKey(filePath), versionId, temporaryPath, cancellationToken));
            File.Move(temporaryPath, localPath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists, and File.Delete does
            // nothing for a missing file; after a failure it removes the partial download.
            File.Delete(temporaryPath);
        }
    }

    public async ValueTask DisposeAsync()
    {
        List<SnapshotFile> openFiles;
        using (_openFilesLock.EnterScope())
        {
            // Copied and cleared under the lock, then disposed outside it because disposal awaits.
            openFiles = [.. _openFiles.Values];
            _openFiles.Clear();
        }
        foreach (var openFile in openFiles)
        {
            await openFile.DisposeAsync();
        }
        _handles.Clear();
        _storage.Dispose();

        try
        {
            // The directory holds downloaded versions; failing to remove it is only logged, so
            // disposal still completes.
            if (Directory.Exists(_contentDirectory))
            {
                Directory.Delete(_contentDirectory, recursive: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Could not remove the snapshot content directory {Directory}.", _contentDirectory);
        }
    }

    private async Task<FileSystemEntry?> GetEntryAsync(VirtualPath path, CancellationToken cancellationToken)
    {
        return (await GetSnapshotEntryAsync(path, cancellationToken))?.Entry;
    }

    /// <summary>
    /// Resolves a path against the snapshot's view: versions take the place of objects, and a
    /// child of a version is invisible because the version is a file and can have no children.
    /// </summary>
    private async Task<SnapshotEntry?> GetSnapshotEntryAsync(VirtualPath path, CancellationToken cancellationToken)
    {
        // Recursion ends here: the root is always a folder dated at the snapshot's instant.
        if (path.IsRoot)
        {
            return DirectoryEntry(path);
        }

        // Each level resolves its parent first, so looking up a/b/c needs the listings of the
        // root, a and b; cached listings keep repeated lookups cheap.
        var parent = await GetSnapshotEntryAsync(path.Parent, cancellationToken);
        if (parent is null || parent.VersionId is not null)
        {
            return null;
        }

        var children = await GetChildrenAsync(path.Parent, cancellationToken);
        // Names are compared ordinally, so lookups are case-sensitive.
        return children.TryGetValue(path.Name, out var entry) ? entry : null;
    }

    /// <summary>
    /// A failed listing is not remembered: the next access retries instead of replaying the error.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, SnapshotEntry>> GetChildrenAsync(
        VirtualPath directory, CancellationToken cancellationToken)
    {
        // The Lazy makes the load start once even if GetOrAdd runs this factory on two threads;
        // the load takes no token, so no single caller owns it.
        var loading = _listings.GetOrAdd(directory, path =>
            new Lazy<Task<IReadOnlyDictionary<string, SnapshotEntry>>>(
                () => LoadChildrenAsync(path, CancellationToken.None)));

        try
        {
            // Shared with every concurrent listing of the directory: one of them cancelling must
            // not take the others down with it.
            return await loading.Value.WaitAsync(cancellationToken);
        }
        catch (Exception) when (loading.Value.IsFaulted)
        {
            // Only a faulted load is evicted, and the key-value removal only takes out this exact
            // Lazy, so a retry another caller has already added stays cached.
            _listings.TryRemove(new KeyValuePair<VirtualPath, Lazy<Task<IReadOnlyDictionary<string, SnapshotEntry>>>>(directory, loading));
            throw;
        }
    }

    private async Task<IReadOnlyDictionary<string, SnapshotEntry>> LoadChildrenAsync(
        VirtualPath directory, CancellationToken cancellationToken)
    {
        var prefix = _mapper.ToDirectoryPrefix(directory);
        var children = new Dictionary<string, SnapshotEntry>(StringComparer.Ordinal);
        // Per key: the first version met on or before the instant is the newest one, so a key
        // met earlier is remembered to keep the older ones out.
        var resolvedKeys = new HashSet<string>(StringComparer.Ordinal);
        var folderPrefixes = new List<string>();

        VersionPageToken? pageToken = null;
        do
        {
            // Copied to a local so the lambda captures this page's token rather than the variable
            // the loop overwrites.
            var token = pageToken;
            // With "/" as the delimiter, keys in deeper folders come back as common prefixes
            // rather than as versions.
            var listing = await StorageCallAsync(directory, () => _storage.ListVersionsAsync(
                prefix, "/", token, cancellationToken));
            folderPrefixes.AddRange(listing.CommonPrefixes);

            foreach (var version in listing.Versions)
            {
                // A version later than the instant is skipped without resolving its key. Example
                // with the instant at 09:00: a version at 10:00 is skipped, then the one at 08:00
                // resolves the key and is used.
                if (version.LastModified > PointInTime || !resolvedKeys.Add(version.Key))
                {
                    continue;
                }

                // A delete marker means the key did not exist at that time: the older versions
                // behind it stay out through the set above.
                if (version.IsDeleteMarker || version.Key == prefix) // The marker of the directory itself when it is listed as an object.
                {
                    continue;
                }

                var name = ObjectKeyMapper.ChildName(prefix, version.Key);
                // Keys ending in "/" mark folders rather than files, so they are not listed as
                // files.
                if (name is null || version.Key.EndsWith('/'))
                {
                    continue;
                }

                var childPath = directory.Combine(name);
                // Size, date and ETag come from the chosen version, not from the current object.
                children[name] = new SnapshotEntry(
                    new FileSystemEntry(childPath.Value, name, false, version.Size, version.LastModified, version.ETag),
                    version.VersionId);
            }
            pageToken = listing.NextToken;
        }
        while (pageToken is not null);

        // A concurrent bag because the folder probes below add to it from parallel tasks.
        var existingFolders = new ConcurrentBag<string>();
        // Up to 8 folder probes run at once, and each may page through every key under its prefix.
        var parallelism = new ParallelOptions { MaxDegreeOfParallelism = 8, CancellationToken = cancellationToken };
        // Distinct because the same prefix can come back on more than one page.
        await Parallel.ForEachAsync(folderPrefixes.Distinct(StringComparer.Ordinal), parallelism,
            async (folderPrefix, cancellation) =>
            {
                var name = ObjectKeyMapper.ChildName(prefix, folderPrefix);
                if (name is not null && await ExistedAsync(directory, folderPrefix, cancellation))
                {
                    existingFolders.Add(name);
                }
            });

        // A folder wins over a file with the same name, and the file's entry is dropped.
        foreach (var name in existingFolders)
        {
            if (children.Remove(name))
            {
                _logger.LogDebug(
                    "File {Name} in {Directory} is hidden by a folder with the same name.",
                    name, directory);
            }
            children[name] = DirectoryEntry(directory.Combine(name));
        }
        return children;
    }

    /// <summary>
    /// Whether a virtual folder existed at the snapshot's instant: some key under its prefix
    /// had a version other than a delete marker as its newest one on or before it.
    /// </summary>
    private async Task<bool> ExistedAsync(VirtualPath directory, string folderPrefix, CancellationToken cancellationToken)
    {
        // A key's newest version on or before the instant resolves it, so a delete marker there
        // keeps its older versions from counting. Example with the instant at 09:00: a marker at
        // 08:00 and a version at 07:00 leave that key dead.
        var resolvedKeys = new HashSet<string>(StringComparer.Ordinal);
        VersionPageToken? pageToken = null;
        do
        {
            var token = pageToken;
            // No delimiter, so keys in every nested subfolder count towards the folder existing.
            var listing = await StorageCallAsync(directory, () => _storage.ListVersionsAsync(folderPrefix, null, token, cancellationToken));
            foreach (var version in listing.Versions)
            {
                if (version.LastModified <= PointInTime && resolvedKeys.Add(version.Key) && !version.IsDeleteMarker)
                {
                    // Stops at the first live key, without listing the remaining pages.
                    return true;
                }
            }
            pageToken = listing.NextToken;
        }
        while (pageToken is not null);
        return false;
    }

    private async Task<FileStream> GetContentAsync(SnapshotFile file, CancellationToken cancellationToken)
    {
        // Fast path once the content exists; it is checked again after taking the lock so two
        // first reads download only once.
        if (file.Content is not null)
        {
            return file.Content;
        }

        await file.Lock.WaitAsync(cancellationToken);
        try
        {
            if (file.Content is not null)
            {
                return file.Content;
            }

            Directory.CreateDirectory(_contentDirectory);
            // A random file name, so no two downloads ever share a local path, even for the same
            // file opened again after closing.
            var contentPath = Path.Combine(_contentDirectory, Guid.NewGuid().ToString("N"));
            await StorageCallAsync(
                file.Path,
                () => _storage.DownloadVersionAsync(_mapper.ToFileKey(file.Path), file.Entry.VersionId!, contentPath, cancellationToken));
            // Set before the stream is opened, so disposal still deletes the downloaded file if
            // opening it fails.
            file.ContentPath = contentPath;
            // Opened read-only and unbuffered because every read is positional; delete sharing
            // lets the file be deleted while the stream is still open.
            file.Content = new FileStream(contentPath, new FileStreamOptions
            {
                Mode = FileMode.Open,
                Access = FileAccess.Read,
                Share = FileShare.Read | FileShare.Delete,
                Options = FileOptions.RandomAccess | FileOptions.Asynchronous,
                BufferSize = 0,
            });
            return file.Content;
        }
        finally
        {
            file.Lock.Release();
        }
    }

    private async Task<T> StorageCallAsync<T>(VirtualPath path, Func<Task<T>> call)
    {
        try
        {
            return await call();
        }
        catch (ObjectNotFoundException)
        {
            throw FileSystemException.NotFound(path.Value);
        }
        catch (NotSupportedException ex)
        {
            throw new FileSystemException(FileSystemError.NotSupported, ex.Message, ex);
        }
        catch (UnauthorizedAccessException ex)
        {
            throw new FileSystemException(FileSystemError.AccessDenied, string.Format(Strings.AccessToPathDenied, path, ex.Message), ex);
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not FileSystemException)
        {
            _logger.LogDebug(ex, "Storage request for {Path} in a snapshot failed.", path);
            throw new FileSystemException(FileSystemError.IoError, string.Format(Strings.StorageRequestFailed, path, ex.Message), ex);
        }
    }

    private SnapshotFile GetHandle(FileHandle handle)
    {
        // Closed or unknown handles fail here; each read, flush and entry query goes through this
        // check.
        if (!_handles.TryGetValue(handle.Value, out var file))
        {
            throw new FileSystemException(FileSystemError.InvalidHandle, string.Format(Strings.HandleNotOpen, handle));
        }
        return file;
    }

    /// <summary>
    /// An entry for a folder, dated at the snapshot's instant.
    /// </summary>
    private SnapshotEntry DirectoryEntry(VirtualPath path)
    {
        // Folders have size 0, no ETag and no version id, and are dated at the snapshot's instant.
        return new SnapshotEntry(new FileSystemEntry(path.Value, path.Name, IsDirectory: true, 0, PointInTime, null), VersionId: null);
    }

    /// <summary>An entry the snapshot serves, together with the version behind a file.</summary>
    private sealed record SnapshotEntry(FileSystemEntry Entry, string? VersionId);

    /// <summary>
    /// A file in the snapshot: its version behind the open handles, with the file the first
    /// download put on disk. One per open path, shared by all of its handles.
    /// </summary>
    private sealed class SnapshotFile : IAsyncDisposable
    {
        public SnapshotFile(VirtualPath path, SnapshotEntry entry)
        {
            Path = path;
            Entry = entry;
        }

        public VirtualPath Path { get; }
        public SnapshotEntry Entry { get; }
        public SemaphoreSlim Lock { get; } = new(1, 1);
        /// <summary>
        /// Changed only under the file system's open-files lock, not this record's own Lock.
        /// </summary>
        public int HandleCount { get; set; }
        public FileStream? Content { get; set; }
        public string? ContentPath { get; set; }

        public async ValueTask DisposeAsync()
        {
            // Cleared before awaiting, so a second dispose of this record finds nothing left to
            // release.
            var content = Content;
            if (content is not null)
            {
                Content = null;
                await content.DisposeAsync();
            }
            var contentPath = ContentPath;
            if (contentPath is not null)
            {
                ContentPath = null;
                // Deleted after the stream is closed, so the record's own stream does not hold the
                // file open.
                File.Delete(contentPath);
            }
        }
    }
}
