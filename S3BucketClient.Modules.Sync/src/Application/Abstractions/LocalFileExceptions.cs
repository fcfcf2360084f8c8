namespace S3BucketClient.Modules.Sync.Application.Abstractions;

/// <summary>A local file is in use — try again later.</summary>
public sealed class LocalFileLockedException(string path, Exception inner) : IOException($"The file is in use: {path}", inner)
{
    /// <summary>
    /// The locked path, kept apart from the message so callers need not parse it.
    /// </summary>
    public string Path { get; } = path;
}

/// <summary>A local folder is not empty.</summary>
public sealed class LocalDirectoryNotEmptyException(string path) : IOException($"The folder is not empty: {path}");
