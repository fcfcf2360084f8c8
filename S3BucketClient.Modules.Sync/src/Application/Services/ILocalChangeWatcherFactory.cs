namespace S3BucketClient.Modules.Sync.Application.Services;

/// <summary>
/// Watches a local tree for changes and raises the callback; disposing stops the watch.
/// </summary>
public interface ILocalChangeWatcherFactory
{
    /// <summary>
    /// Hold the returned handle for as long as changes should be reported.
    /// </summary>
    IDisposable? Watch(string localPath, Action onChange);
}
