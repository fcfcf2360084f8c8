namespace S3BucketClient.Modules.Sync.Application.Abstractions;

/// <summary>
/// Builds a <see cref="ILocalFileTree"/> over a root directory.
/// </summary>
public interface ILocalFileTreeFactory
{
    /// <summary>
    /// Each tree serves one root, and its relative paths resolve against rootPath.
    /// </summary>
    ILocalFileTree Create(string rootPath);
}
