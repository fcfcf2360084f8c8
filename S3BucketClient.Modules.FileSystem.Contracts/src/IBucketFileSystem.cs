using S3BucketClient.Modules.Connections.Contracts;

namespace S3BucketClient.Modules.FileSystem.Contracts;

/// <summary>Storage operations into a bucket.</summary>
public interface IBucketFileSystem : IAsyncDisposable
{
    string VolumeLabel { get; }
    bool IsReadOnly { get; }

    /// <summary>What this driver's objects support.</summary>
    FileSystemFeatures Features => FileSystemFeatures.ObjectStorage;

    /// <summary>Whether names are private enough that they must not reach the diagnostics log. Only a driver that encrypts its key names is.</summary>
    bool KeepsNamesPrivate => Features.HasFlag(FileSystemFeatures.Encrypted);

    /// <summary>A path as it appears in diagnostics log entries: the path itself, or a fixed placeholder for a driver that keeps names private.</summary>
    string LogPath(string path) => KeepsNamesPrivate ? "[private]" : path;

    /// <summary>An exception as it appears in diagnostics log entries: the exception itself, or only its type name for a driver that keeps names private.</summary>
    Exception LogException(Exception exception) =>
        KeepsNamesPrivate ? new PrivateLogValue(exception.GetType().Name) : exception;

    /// <summary>
    /// The default members here treat a null result as not found.
    /// </summary>
    Task<FileSystemEntry?> GetEntryAsync(string path, CancellationToken cancellationToken);

    /// <summary>The direct children of a directory.</summary>
    Task<IReadOnlyList<FileSystemEntry>> ListDirectoryAsync(string path, CancellationToken cancellationToken);

    /// <summary>Opens a file for reading, or for writing according to <paramref name="options"/>.</summary>
    Task<FileHandle> OpenFileAsync(string path, FileOpenOptions options, CancellationToken cancellationToken);

    /// <summary>The entry an already-open handle refers to.</summary>
    FileSystemEntry GetOpenFileEntry(FileHandle handle);

    /// <summary>Reads at <paramref name="offset"/>, returning fewer bytes near the end of the file and zero at or past it.</summary>
    Task<int> ReadAsync(FileHandle handle, long offset, Memory<byte> buffer, CancellationToken cancellationToken);

    /// <summary>Writes at <paramref name="offset"/>.</summary>
    Task<int> WriteAsync(FileHandle handle, long offset, ReadOnlyMemory<byte> data, CancellationToken cancellationToken);

    /// <summary>Truncates or extends the open file.</summary>
    Task SetLengthAsync(FileHandle handle, long length, CancellationToken cancellationToken);

    /// <summary>Commits buffered writes to the object.</summary>
    Task FlushAsync(FileHandle handle, CancellationToken cancellationToken);

    /// <summary>Closes the handle, committing whatever was not flushed. The returned task is the part that can fail.</summary>
    Task CloseAsync(FileHandle handle, CancellationToken cancellationToken);

    Task CreateDirectoryAsync(string path, CancellationToken cancellationToken);
    Task DeleteFileAsync(string path, CancellationToken cancellationToken);
    Task DeleteDirectoryAsync(string path, CancellationToken cancellationToken);
    Task MoveAsync(string sourcePath, string destinationPath, bool replaceExisting, CancellationToken cancellationToken);

    /// <summary>The ACL of the object.</summary>
    Task<ObjectAccessControl> GetAccessControlAsync(string path, CancellationToken cancellationToken);

    /// <summary>Replaces the ACL of the object.</summary>
    Task SetAccessControlAsync(string path, ObjectAccessControl accessControl, CancellationToken cancellationToken);

    /// <summary>The object's user metadata: its keys lower-cased and without the <c>x-amz-meta-</c> prefix, its values as given. Empty for an object that has none.</summary>
    Task<IReadOnlyDictionary<string, string>> GetMetadataAsync(string path, CancellationToken cancellationToken);

    /// <summary>Replaces the object's user metadata.</summary>
    Task SetMetadataAsync(string path, IReadOnlyDictionary<string, string> metadata, CancellationToken cancellationToken);

    /// <summary>A link to the object.</summary>
    Task<ShareLink> CreateShareLinkAsync(string path, ShareLinkRequest request, CancellationToken cancellationToken);

    /// <summary>Whether the bucket keeps old versions. A driver without versioning rejects the call.</summary>
    Task<BucketVersioning> GetVersioningAsync(string path, CancellationToken cancellationToken) =>
        throw FileSystemException.VersioningNotSupported();

    /// <summary>Turns versioning on or off for the bucket holding <paramref name="path"/>.</summary>
    Task SetVersioningAsync(string path, bool enabled, CancellationToken cancellationToken) =>
        throw FileSystemException.VersioningNotSupported();

    /// <summary>How long an old version is kept after it stops being the current one: <c>null</c> to remove the rule, otherwise a number of days.</summary>
    Task SetNoncurrentVersionExpirationAsync(string path, int? days, CancellationToken cancellationToken) =>
        throw FileSystemException.VersioningNotSupported();

    /// <summary>One page of the object's versions, continued from <paramref name="token"/>.</summary>
    Task<ObjectVersionPage> ListVersionsAsync(string path, VersionPageToken? token, CancellationToken cancellationToken) =>
        throw FileSystemException.VersioningNotSupported();

    /// <summary>The objects under <paramref name="directory"/> whose last version is a delete marker, and which the plain listing therefore skips.</summary>
    Task<IReadOnlyList<FileSystemEntry>> ListDeletedAsync(string directory, CancellationToken cancellationToken) =>
        throw FileSystemException.VersioningNotSupported();

    /// <summary>Copies one version's bytes into a local file.</summary>
    Task DownloadVersionAsync(string path, string versionId, string localPath, CancellationToken cancellationToken) =>
        throw FileSystemException.VersioningNotSupported();

    /// <summary>Makes the version the current one again.</summary>
    Task RestoreVersionAsync(string path, string versionId, CancellationToken cancellationToken) =>
        throw FileSystemException.VersioningNotSupported();

    /// <summary>Removes the delete markers under <paramref name="path"/>, each restoring its object's last real version. Returns the number removed.</summary>
    Task<int> RestoreDeletedAsync(string path, bool isDirectory, IProgress<int>? progress, CancellationToken cancellationToken) =>
        throw FileSystemException.VersioningNotSupported();

    /// <summary>Removes one version.</summary>
    Task DeleteVersionAsync(string path, string versionId, CancellationToken cancellationToken) =>
        throw FileSystemException.VersioningNotSupported();

    /// <summary>A host's delete tree: the entry itself, or its children before it.</summary>
    async Task DeleteTreeAsync(string path, CancellationToken cancellationToken)
    {
        // A null entry is reported as not found instead of being passed on.
        var entry = await GetEntryAsync(path, cancellationToken)
            ?? throw FileSystemException.NotFound(path);
        if (!entry.IsDirectory)
        {
            await DeleteFileAsync(entry.Path, cancellationToken);
            return;
        }
        // Listing before deleting: emptying each directory as the walk back up goes
        // would change the listing underneath it.
        var children = await ListDirectoryAsync(entry.Path, cancellationToken);
        // Depth first and one child at a time. A failure stops the walk and leaves the entries not
        // yet reached in place.
        foreach (var child in children)
            await DeleteTreeAsync(child.Path, cancellationToken);
        // Runs only after every child is gone. It uses the entry's own Path, as the driver reports
        // it, rather than the caller's string.
        await DeleteDirectoryAsync(entry.Path, cancellationToken);
    }

    /// <summary>Every entry under <paramref name="directory"/> whose name starts with <paramref name="prefix"/>, as a flat list.</summary>
    IAsyncEnumerable<FileSystemEntry> SearchAsync(string directory, string prefix, CancellationToken cancellationToken) =>
        SearchPrefix.WalkAsync(this, directory, prefix, cancellationToken);

    /// <summary>The object's content checksum, or null when none is known.</summary>
    Task<ContentChecksum?> GetChecksumAsync(string path, CancellationToken cancellationToken) => Task.FromResult<ContentChecksum?>(null);

    /// <summary>Opens the object once, reads the requested range, and closes the handle even when reading throws.</summary>
    async Task<int> ReadRangeAsync(string path, long offset, Memory<byte> buffer, CancellationToken cancellationToken)
    {
        var handle = await OpenFileAsync(path, FileOpenOptions.ReadExisting, cancellationToken);
        // One ReadAsync call, so the result can be fewer bytes than the buffer holds. Close gets
        // no token, so a cancelled read still releases the handle.
        try { return await ReadAsync(handle, offset, buffer, cancellationToken); }
        finally { await CloseAsync(handle, CancellationToken.None); }
    }

    /// <summary>Copies a local file into the bucket through this interface's open, write and close.</summary>
    async Task<FileSystemEntry> UploadFileAsync(string localPath, string path, IProgress<long>? progress, CancellationToken cancellationToken)
    {
        // Other processes may keep reading, writing or deleting the local file while it is copied,
        // so the upload holds whatever bytes each read happened to see. 0x100000 is 1,048,576
        // bytes (1 MiB).
        await using var source = new FileStream(localPath, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete, bufferSize: 0x100000, useAsync: true);
        // Overwrite replaces an existing object at the path rather than failing on it.
        var handle = await OpenFileAsync(path, FileOpenOptions.Overwrite, cancellationToken);
        try
        {
            var buffer = new byte[0x100000];
            long position = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
            {
                // Each write goes at the running position, and the position advances by the bytes
                // actually read, so a short read from the local file leaves no gap in the object.
                await WriteAsync(handle, position, buffer.AsMemory(0, read), cancellationToken);
                position += read;
                // Reports the running total, not the chunk size. A 2.5 MiB file reports 1048576,
                // 2097152, then 2621440.
                progress?.Report(position);
            }
        }
        catch
        {
            // Closes with no token so the handle is released even when the caller's token is what
            // failed. The bare throw keeps the original exception and stack.
            await CloseAsync(handle, CancellationToken.None);
            throw;
        }
        // On success, close gets the caller's token and is not caught, because close is where
        // unflushed writes are committed and its failure must reach the caller.
        await CloseAsync(handle, cancellationToken);
        // Reads the entry back so the result carries the size and times the store now reports, not
        // values computed here.
        return await GetEntryAsync(path, cancellationToken)
            ?? throw FileSystemException.NotFound(path);
    }

    /// <summary>Copies the object to a local file.</summary>
    async Task DownloadFileAsync(string path, string localPath, IProgress<long>? progress, CancellationToken cancellationToken)
    {
        // The object is opened before the local file is created, because FileMode.Create truncates
        // an existing local file. A missing object then leaves that file untouched.
        var handle = await OpenFileAsync(path, FileOpenOptions.ReadExisting, cancellationToken);
        try
        {
            // Declared inside the try, so the local file is disposed before the finally closes the
            // remote handle.
            await using var target = new FileStream(localPath, FileMode.Create, FileAccess.Write,
                FileShare.None, bufferSize: 0x100000, useAsync: true);
            var buffer = new byte[0x100000];
            long position = 0;
            int read;
            // Only a zero return ends the loop. A short read near the end is written, and the next
            // call at the end returns zero.
            while ((read = await ReadAsync(handle, position, buffer, cancellationToken)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                position += read;
                progress?.Report(position);
            }
        }
        finally { await CloseAsync(handle, CancellationToken.None); }
    }
}

/// <summary>Resolves a connection profile to an open file system for it.</summary>
public interface IBucketFileSystemFactory
{
    Task<IBucketFileSystem> OpenAsync(BucketConnectionId connectionId, bool readOnly, CancellationToken cancellationToken);

    /// <summary>Opens with a prompt for trusting a server; a factory that never asks ignores <paramref name="trustPrompt"/>.</summary>
    Task<IBucketFileSystem> OpenAsync(BucketConnectionId connectionId, bool readOnly, IServerTrustPrompt? trustPrompt,
        CancellationToken cancellationToken) =>
        OpenAsync(connectionId, readOnly, cancellationToken);

    /// <summary>The connection as of <paramref name="pointInTime"/> rather than as it stands now.</summary>
    Task<IBucketFileSystem> OpenSnapshotAsync(BucketConnectionId connectionId, DateTimeOffset pointInTime,
        CancellationToken cancellationToken);
}
