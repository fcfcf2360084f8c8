using System.Buffers;
using S3BucketClient.Modules.FileSystem.Contracts;

namespace S3BucketClient.Modules.Browser.Application.Interactors;

// Crosses between the provider-neutral file system contract and the local disk without ever
// holding a whole file in memory. The whole transfer rides on that contract, so the same code
// moves files to whichever bucket the connection points at.
public class FileTransferInteractor
{
    // Large buffers amortise the per-chunk round trip, which is what slow links actually suffer from.
    private const int BufferSize = 1024 * 1024;

    /// <summary>
    /// Reparse points are skipped, so links can't make a folder be counted twice or loop forever.
    /// </summary>
    private static readonly EnumerationOptions LocalEnumeration = new()
    {
        RecurseSubdirectories = true,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint
    };

    public async Task<string> UploadAsync(
        IBucketFileSystem fileSystem,
        string localPath,
        string remoteDirectory,
        IProgress<long>? progress,
        CancellationToken cancellationToken)
    {
        var remotePath = Combine(remoteDirectory, Path.GetFileName(localPath));
        await using var source = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, useAsync: true);
        // The remote file is overwritten before any bytes are sent. The catch below deletes it
        // again, so a failed upload leaves nothing half-written.
        var handle = await fileSystem.OpenFileAsync(remotePath, FileOpenOptions.Overwrite, cancellationToken);
        try
        {
            var buffer = new byte[BufferSize];
            long offset = 0;
            int read;
            // An empty source still leaves a zero-length remote file. Progress is then never
            // reported.
            while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await fileSystem.WriteAsync(handle, offset, buffer.AsMemory(0, read), cancellationToken);
                offset += read;
                progress?.Report(offset);
            }
        }
        catch
        {
            // The handle is closed before the delete. CancellationToken.None lets the close go
            // through even when cancellation is what failed the loop.
            await fileSystem.CloseAsync(handle, CancellationToken.None);
            await TryDeleteFileAsync(fileSystem, remotePath);
            throw;
        }

        await fileSystem.CloseAsync(handle, CancellationToken.None);
        return remotePath;
    }

    public async Task DownloadAsync(
        IBucketFileSystem fileSystem,
        string remotePath,
        string localPath,
        IProgress<long>? progress,
        CancellationToken cancellationToken)
    {
        // The bytes go to a sibling until they're complete, so a cancelled or failed download never
        // leaves a half-written file behind where somebody expects a whole one.
        var temporaryPath = localPath + ".part";
        var handle = await fileSystem.OpenFileAsync(remotePath, FileOpenOptions.ReadExisting, cancellationToken);
        try
        {
            await using (var target = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, useAsync: true))
            {
                var buffer = new byte[BufferSize];
                long offset = 0;
                int read;
                while ((read = await fileSystem.ReadAsync(handle, offset, buffer, cancellationToken)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    offset += read;
                    progress?.Report(offset);
                }
            }

            // The write stream's using block has ended by now, so the move only ever publishes a
            // complete, flushed file.
            File.Move(temporaryPath, localPath, overwrite: true);
        }
        finally
        {
            await fileSystem.CloseAsync(handle, CancellationToken.None);
            // After a successful move the .part file is already gone and this does nothing. After
            // a failure it removes the partial bytes.
            File.Delete(temporaryPath);
        }
    }

    public async Task DeleteAsync(
        IBucketFileSystem fileSystem,
        FileSystemEntry entry,
        CancellationToken cancellationToken)
    {
        if (entry.IsDirectory)
        {
            await fileSystem.DeleteTreeAsync(entry.Path, cancellationToken);
        }
        else
        {
            await fileSystem.DeleteFileAsync(entry.Path, cancellationToken);
        }
    }

    // Files go through the same streaming path as UploadAsync; what a folder walk adds is a single
    // total across everything, so one bar covers the whole batch.
    public async Task UploadTreeAsync(
        IBucketFileSystem fileSystem,
        string localPath,
        string remoteDirectory,
        IProgress<long>? progress,
        CancellationToken cancellationToken)
    {
        long done = 0;
        // Each report also stores the total in `done`, so the next file adds its bytes on top of
        // it. For example, after files of 3 MB and 2 MB, a third file's 1 MB report shows 6 MB.
        await UploadTreeCoreAsync(fileSystem, localPath, remoteDirectory,
            bytes => progress?.Report(done = bytes), () => done, cancellationToken);
    }

    public async Task DownloadTreeAsync(
        IBucketFileSystem fileSystem,
        FileSystemEntry entry,
        string localDirectory,
        IProgress<long>? progress,
        CancellationToken cancellationToken)
    {
        long done = 0;
        await DownloadTreeCoreAsync(fileSystem, entry, localDirectory,
            bytes => progress?.Report(done = bytes), () => done, cancellationToken);
    }

    // Nothing in the file-system contract totals a folder, so a folder transfer's bar would stay
    // empty while it runs; these walk first to give the drawer something to advance against.
    public static long MeasureLocal(string localPath)
    {
        if (File.Exists(localPath))
        {
            return new FileInfo(localPath).Length;
        }

        return Directory.Exists(localPath)
            ? new DirectoryInfo(localPath).EnumerateFiles("*", LocalEnumeration).Sum(static file => file.Length)
            : 0;
    }

    public async Task<long> MeasureRemoteAsync(IBucketFileSystem fileSystem, FileSystemEntry entry, CancellationToken cancellationToken)
    {
        if (!entry.IsDirectory)
        {
            return entry.Size;
        }

        long total = 0;
        foreach (var child in await fileSystem.ListDirectoryAsync(entry.Path, cancellationToken))
        {
            total += await MeasureRemoteAsync(fileSystem, child, cancellationToken);
        }

        return total;
    }

    // Local to local, through the same chunked loop as any other copy: a single File.Copy won't
    // advance a bar and won't stop when the user cancels.
    public static async Task CopyLocalTreeAsync(
        string sourcePath,
        string localDirectory,
        IProgress<long>? progress,
        CancellationToken cancellationToken)
    {
        long done = 0;
        await CopyLocalTreeCoreAsync(sourcePath, localDirectory,
            bytes => progress?.Report(done = bytes), () => done, cancellationToken);
    }

    public static void DeleteLocal(string localPath)
    {
        if (Directory.Exists(localPath))
        {
            Directory.Delete(localPath, true);
        }
        else
        {
            File.Delete(localPath);
        }
    }


    // One file, or a folder's worth of them, with `report` carrying the running total so a batch
    // has a single number to show. A file that already exists is overwritten; a colliding folder
    // is merged into rather than flattened away.
    private async Task UploadTreeCoreAsync(
        IBucketFileSystem fileSystem,
        string localPath,
        string remoteDirectory,
        Action<long> report,
        Func<long> done,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (!Directory.Exists(localPath))
        {
            // The total before this file is taken once. The file's own offsets are added to it, so
            // the bar never goes back to zero between files.
            var before = done();
            // InlineProgress calls report straight away on this thread, unlike Progress<T>, which
            // posts to the captured context. That keeps `done` current before the next file reads
            // it as its starting point.
            await UploadAsync(fileSystem, localPath, remoteDirectory, new InlineProgress(bytes => report(before + bytes)), cancellationToken);
            return;
        }

        var remoteFolder = Combine(remoteDirectory, Path.GetFileName(Path.TrimEndingDirectorySeparator(localPath)));
        var existing = await fileSystem.GetEntryAsync(remoteFolder, cancellationToken);
        // An existing remote folder is merged into. It is created only when absent or when the
        // path is not a folder.
        if (existing is null || !existing.IsDirectory)
        {
            await fileSystem.CreateDirectoryAsync(remoteFolder, cancellationToken);
        }

        var options = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint };
        foreach (var child in new DirectoryInfo(localPath).EnumerateFileSystemInfos("*", options))
        {
            await UploadTreeCoreAsync(fileSystem, child.FullName, remoteFolder, report, done, cancellationToken);
        }
    }

    private async Task DownloadTreeCoreAsync(
        IBucketFileSystem fileSystem,
        FileSystemEntry entry,
        string localDirectory,
        Action<long> report,
        Func<long> done,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // CombineLocal throws if the remote name would resolve outside this folder.
        var localPath = CombineLocal(localDirectory, entry.Name);
        if (!entry.IsDirectory)
        {
            var before = done();
            await DownloadAsync(fileSystem, entry.Path, localPath, new InlineProgress(bytes => report(before + bytes)), cancellationToken);
            return;
        }

        // If the folder already exists, nothing happens here, so downloading into an existing
        // folder merges the two.
        Directory.CreateDirectory(localPath);
        foreach (var child in await fileSystem.ListDirectoryAsync(entry.Path, cancellationToken))
        {
            await DownloadTreeCoreAsync(fileSystem, child, localPath, report, done, cancellationToken);
        }
    }

    private static async Task CopyLocalTreeCoreAsync(
        string sourcePath,
        string localDirectory,
        Action<long> report,
        Func<long> done,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var targetPath = Path.Combine(localDirectory, Path.GetFileName(Path.TrimEndingDirectorySeparator(sourcePath)));
        if (!Directory.Exists(sourcePath))
        {
            var before = done();
            var temporaryPath = targetPath + ".part";
            try
            {
                await using (var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, useAsync: true))
                await using (var target = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, useAsync: true))
                {
                    var buffer = new byte[BufferSize];
                    long offset = 0;
                    int read;
                    while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                    {
                        await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                        offset += read;
                        report(before + offset);
                    }
                }

                File.Move(temporaryPath, targetPath, overwrite: true);
                // The copy keeps the source's modification time. This is set after the move
                // because the move target is the file that stays.
                File.SetLastWriteTimeUtc(targetPath, File.GetLastWriteTimeUtc(sourcePath));
            }
            finally
            {
                File.Delete(temporaryPath);
            }

            return;
        }

        Directory.CreateDirectory(targetPath);

        var options = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint };
        foreach (var child in new DirectoryInfo(sourcePath).EnumerateFileSystemInfos("*", options))
        {
            await CopyLocalTreeCoreAsync(child.FullName, targetPath, report, done, cancellationToken);
        }
    }

    // Remote paths are virtual ("/" separated), so this is deliberately not Path.Combine,
    // which on Windows would introduce backslashes the S3 provider doesn't understand.
    public static string Combine(string directory, string name) => directory.TrimEnd('/') + "/" + name;

    // A remote name becomes exactly one entry directly under the local folder.
    private static string CombineLocal(string localDirectory, string name)
    {
        var root = Path.GetFullPath(string.IsNullOrEmpty(localDirectory) ? "." : localDirectory);
        // The trailing separator stops "/data/box" from also accepting "/data/boxes/x".
        var prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        var path = Path.GetFullPath(Path.Combine(root, name));
        // This rejects names that climb out of the folder ("..", "../x", absolute paths). It also
        // rejects names that resolve to the folder itself, such as "." or an empty name.
        if (!path.StartsWith(prefix, StringComparison.Ordinal) || path.Length <= prefix.Length)
        {
            throw new IOException($"The name '{name}' does not resolve to a location inside '{root}'.");
        }

        return path;
    }

    public static string Parent(string path)
    {
        var trimmed = path.TrimEnd('/');
        var slash = trimmed.LastIndexOf('/');
        // Examples: "/a/b/" becomes "/a", and both "/a" and "/" become "/".
        return slash > 0 ? trimmed[..slash] : "/";
    }

    private static async Task TryDeleteFileAsync(IBucketFileSystem fileSystem, string path)
    {
        try
        {
            // CancellationToken.None keeps the cleanup from being skipped when the reason the
            // upload failed was the operation being cancelled in the first place.
            await fileSystem.DeleteFileAsync(path, CancellationToken.None);
        }
        catch (FileSystemException)
        {
        }
    }

    /// <summary>
    /// Runs the callback inline, with no posting to a synchronization context.
    /// </summary>
    private sealed class InlineProgress(Action<long> report) : IProgress<long>
    {
        public void Report(long value) => report(value);
    }
}
