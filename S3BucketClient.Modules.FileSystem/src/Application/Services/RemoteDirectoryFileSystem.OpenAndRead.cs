/*
 * Opens, reads and releases files of a bucket-backed file system, where every open handle on a
 * path shares one OpenFile record. OpenAsync checks the path and mode, then registers or reuses
 * that record under _openFilesLock and raises its handle count. It may also truncate the cached
 * content before issuing a numbered handle mapped to a HandleState. ReadAsync reads the cached
 * content stream, while ReadRangeAsync reads the remote object of a file already uploaded.
 * ReleaseFileAsync lowers the count and, at zero, uploads pending changes, drops the record and
 * disposes its content, rethrowing any upload failure afterwards.
 */
using System.Runtime.ExceptionServices;
using Microsoft.Extensions.Logging;
using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Modules.FileSystem.Domain.Entities;
using S3BucketClient.Modules.FileSystem.Domain.ValueObjects;
using S3BucketClient.Modules.FileSystem.Resources;

namespace S3BucketClient.Modules.FileSystem.Application.Services;

public sealed partial class RemoteDirectoryFileSystem : IBucketFileSystem, IAsyncDisposable
{
    public async Task<FileHandle> OpenAsync(
        string path,
        FileOpenOptions options,
        CancellationToken cancellationToken)
    {
        var virtualPath = VirtualPath.Parse(path);
        if (virtualPath.IsRoot)
            throw FileSystemException.IsADirectory(virtualPath.Value);

        // Write access, or any mode other than Open, needs a writable file system, and this is
        // checked before the entry is fetched.
        if (options.Write || options.Mode != FileOpenMode.Open)
            EnsureWritable();

        var entry = await GetEntryAsync(virtualPath, cancellationToken);
        if (entry is not null && entry.IsDirectory)
            throw FileSystemException.IsADirectory(virtualPath.Value);

        if (options.Write || options.Mode != FileOpenMode.Open)
            RequireReadable(virtualPath);

        switch (options.Mode)
        {
            // Open and Truncate need an existing file and CreateNew refuses one; Create and other
            // cases fall through, so Create on a missing path makes a new file.
            case FileOpenMode.Open or FileOpenMode.Truncate when entry is null:
                throw FileSystemException.NotFound(virtualPath.Value);
            case FileOpenMode.CreateNew when entry is not null:
                throw FileSystemException.AlreadyExists(virtualPath.Value);
        }

        // A new file needs its parent folder to exist.
        if (entry is null)
            await RequireDirectoryAsync(virtualPath.Parent, cancellationToken);

        // A missing file always starts empty; an existing one keeps its content under Open but is
        // emptied under Truncate or Create, e.g. Create on a 10-byte file gives size 0.
        var truncate = entry is null || options.Mode is FileOpenMode.Truncate
            or FileOpenMode.Create;

        OpenFile openFile;
        using (_openFilesLock.EnterScope())
        {
            // A second open of the same path reuses the record so all handles share content and
            // size; a new record takes ETag, size and time from the listing entry, or 0 and Now
            // for a new file.
            if (!_openFiles.TryGetValue(virtualPath, out openFile!))
            {
                openFile = new OpenFile(
                    purePath: virtualPath,
                    objectKey: CacheKey(virtualPath),
                    existsRemotely: entry is not null,
                    etag: entry?.ETag,
                    size: entry?.Size ?? 0,
                    lastModified: entry?.LastModified ?? Now);
                _openFiles[virtualPath] = openFile;
            }

            // Every increment must be matched by ReleaseFileAsync, which the catch below calls
            // when truncation fails.
            openFile.HandleCount++;
        }

        try
        {
            if (truncate)
            {
                // Truncation runs under the per-file lock, and the listing is then updated so
                // later lookups see the new size.
                await WithFileLockAsync(openFile, () => TruncateContentAsync(openFile, 0, cancellationToken), cancellationToken);

                _listings.Upsert(virtualPath, ToEntry(openFile));
            }
        }
        catch (Exception)
        {
            await ReleaseFileAsync(openFile, cancellationToken);
            throw;
        }

        // The atomic counter gives concurrent opens distinct handle numbers; a handle is
        // registered only after truncation succeeded.
        var fileHandle = new FileHandle((ulong) Interlocked.Increment(ref _nextHandle));
        _handles[fileHandle.Value] = new HandleState(openFile, options.Write);

        return fileHandle;
    }

    public async Task<int> ReadAsync(
        FileHandle handle,
        long offset,
        Memory<byte> buffer,
        CancellationToken cancellationToken)
    {
        var openFile = GetHandle(handle).File;
        var content = await GetContentAsync(openFile, cancellationToken);

        var totalReadBytes = 0;
        // RandomAccess.ReadAsync may return fewer bytes than asked, so it loops until full or a
        // read returns 0; a 100-byte buffer at offset 950 of a 1000-byte file returns 50.
        while (totalReadBytes < buffer.Length)
        {
            var readBytes = await RandomAccess.ReadAsync(
                content.SafeFileHandle,
                buffer[totalReadBytes..],
                offset + totalReadBytes,
                cancellationToken);
            if (readBytes == 0)
                break;

            totalReadBytes += readBytes;
        }

        return totalReadBytes;
    }

    public async Task<int> ReadRangeAsync(
        string path,
        long offset,
        Memory<byte> buffer,
        CancellationToken cancellationToken)
    {
        // A negative offset is rejected before any lookup or remote call.
        ArgumentOutOfRangeException.ThrowIfNegative(offset);

        var filePath = await RequireUploadedFileAsync(path, cancellationToken);

        return await CallAsync(filePath, () => ReadRemoteRangeAsync(filePath, offset, buffer, cancellationToken));
    }

    private async Task ReleaseFileAsync(OpenFile openFile, CancellationToken cancellationToken)
    {
        using (_openFilesLock.EnterScope())
        {
            // While other handles remain, release only lowers the count.
            openFile.HandleCount--;
            if (openFile.HandleCount > 0)
                return;
        }

        // Waits without cancellation so release always finishes, then rechecks the count because
        // an OpenAsync may have reused the record between the two locks.
        await openFile.Lock.WaitAsync(CancellationToken.None);
        try
        {
            if (openFile.HandleCount > 0)
                return;

            // Failures are held rather than thrown so removal and disposal still run; cancellation
            // is kept but not logged.
            object? failure = null;

            try
            {
                await UploadIfDirtyAsync(openFile, cancellationToken);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                _logger.LogError(
                    exception,
                    "Uploading {Path} failed; the change stays in the cache and is retried on the next mount.",
                    openFile.Path);
                failure = exception;
            }
            catch (OperationCanceledException exception)
            {
                failure = exception;
            }

            var released = false;
            using (_openFilesLock.EnterScope())
            {
                // The record is removed only if its count is still zero and the dictionary still
                // maps the path to this same record.
                if (openFile.HandleCount == 0)
                {
                    released = true;
                    if (_openFiles.TryGetValue(openFile.Path, out var current)
                        && ReferenceEquals(current, openFile))
                    {
                        _openFiles.Remove(openFile.Path);
                    }
                }
            }

            if (released)
                await DisposeContentAsync(openFile);

            // Rethrows with the original stack trace once cleanup is done.
            if (failure is Exception error)
                ExceptionDispatchInfo.Capture(error).Throw();
        }
        finally
        {
            // Released in finally, including the early return above.
            openFile.Lock.Release();
        }
    }

    public async Task RequireDirectoryAsync(VirtualPath directory, CancellationToken cancellationToken)
    {
        // A missing directory gives NotFound, while a path naming a file gives NotADirectory.
        var entry = await GetEntryAsync(directory, cancellationToken)
            ?? throw FileSystemException.NotFound(directory.Value);

        if (!entry.IsDirectory)
            throw FileSystemException.NotADirectory(directory.Value);
    }

    public async Task<VirtualPath> RequireUploadedFileAsync(string path, CancellationToken cancellationToken)
    {
        var virtualPath = VirtualPath.Parse(path);

        var entry = await GetEntryAsync(virtualPath, cancellationToken)
            ?? throw FileSystemException.NotFound(virtualPath.Value);

        if (entry.IsDirectory)
        {
            throw new FileSystemException(
                FileSystemError.InvalidOperation,
                string.Format(Strings.FolderHasNoProperties, virtualPath),
                null);
        }

        using (_openFilesLock.EnterScope())
        {
            // A file that is open but does not yet exist remotely is refused, even though the
            // listing may already hold its entry.
            if (_openFiles.TryGetValue(virtualPath, out var openFile) && !openFile.ExistsRemotely)
            {
                throw new FileSystemException(
                    FileSystemError.InvalidOperation,
                    string.Format(Strings.NotUploadedYet, virtualPath),
                    null);
            }
        }

        return virtualPath;
    }

    private async Task TruncateContentAsync(OpenFile openFile, long length, CancellationToken cancellationToken)
    {
        // When no stream is loaded and the target length is 0, an empty cache file is written and
        // opened without loading old content; otherwise content is loaded and cut with SetLength.
        if (openFile.Content is null && length == 0)
        {
            var cachedObject = await _cache.GetOrCreateEntryAsync(openFile.ObjectKey, cancellationToken);
            var contentPath = _cache.GetContentPath(cachedObject);

            await File.WriteAllBytesAsync(contentPath, Array.Empty<byte>(), cancellationToken);

            openFile.Content = OpenContentStream(contentPath);
        }
        else
        {
            await EnsureContentAsync(openFile, cancellationToken);

            openFile.Content!.SetLength(length);
        }

        // The new size is recorded and the file marked dirty so a later release uploads it.
        openFile.Size = length;

        await MarkDirtyAsync(openFile, cancellationToken);
    }
}
