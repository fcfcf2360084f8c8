/*
 * Turns changes under a local folder into a plain callback. Watch starts a recursive
 * FileSystemWatcher for names, sizes and write times, and each created, changed, deleted or
 * renamed path calls onChange unless InternalNames marks its file name as internal. An Error
 * event, such as an overflowed 64 KB buffer, also calls onChange so the caller rescans instead of
 * missing work. The caller disposes the returned watcher to stop watching; a missing folder or a
 * watcher that cannot start gives null.
 */
using Microsoft.Extensions.Logging;
using S3BucketClient.Modules.Sync.Application.Services;
using S3BucketClient.Modules.Sync.Domain.Services;

namespace S3BucketClient.Modules.Sync.Infrastructure.Local;

public sealed class FileSystemWatcherFactory : ILocalChangeWatcherFactory
{
    private readonly ILogger<FileSystemWatcherFactory> _logger;

    public FileSystemWatcherFactory(ILogger<FileSystemWatcherFactory> logger)
    {
        _logger = logger;
    }

    public IDisposable? Watch(string localPath, Action onChange)
    {
        if (!Directory.Exists(localPath))
        {
            return null;
        }

        try
        {
            var watcher = new FileSystemWatcher(localPath)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
                InternalBufferSize = 64 * 1024
            };
            watcher.Changed += (_, e) => Signal(e.FullPath);
            watcher.Created += (_, e) => Signal(e.FullPath);
            watcher.Deleted += (_, e) => Signal(e.FullPath);
            watcher.Renamed += (_, e) => Signal(e.FullPath);
            watcher.Error += (_, e) =>
            {
                _logger.LogDebug(e.GetException(), "The file watcher for {Path} lost events; the next full scan catches up.", localPath);
                onChange();
            };
            watcher.EnableRaisingEvents = true;
            return watcher;
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or PlatformNotSupportedException or UnauthorizedAccessException)
        {
            _logger.LogWarning(exception, "A file watcher for {Path} could not be started.", localPath);
            return null;
        }

        void Signal(string? path)
        {
            // Only the last path segment is checked, and for a rename that is the new name.
            if (path is not null && InternalNames.IsInternal(Path.GetFileName(path)))
            {
                return;
            }

            onChange();
        }
    }
}
