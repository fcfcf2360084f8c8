using S3BucketClient.Modules.FileSystem.Contracts.Resources;

namespace S3BucketClient.Modules.FileSystem.Contracts;

/// <summary>A file-system operation failed for the reason in <see cref="Error"/>.</summary>
public sealed class FileSystemException : Exception
{
    public FileSystemException(FileSystemError error, string message)
        : this(error, message, null)
    {
    }

    public FileSystemException(FileSystemError error, string message, Exception? innerException)
        : base(message, innerException)
    {
        Error = error;
    }

    public FileSystemError Error { get; }

    public static FileSystemException NotFound(string path) =>
        new(FileSystemError.NotFound, WithPath(Strings.NotFound, path));

    public static FileSystemException AlreadyExists(string path) =>
        new(FileSystemError.AlreadyExists, WithPath(Strings.AlreadyExists, path));

    public static FileSystemException IsADirectory(string path) =>
        new(FileSystemError.IsADirectory, WithPath(Strings.IsADirectory, path));

    public static FileSystemException NotADirectory(string path) =>
        new(FileSystemError.NotADirectory, WithPath(Strings.NotADirectory, path));

    /// <summary>The entry is listed but cannot be read.</summary>
    public static FileSystemException Unreadable(string path) =>
        new(FileSystemError.AccessDenied, WithPath(Strings.UnreadableEntry, path));

    /// <summary>The file system was opened read-only.</summary>
    public static FileSystemException ReadOnly() => new(FileSystemError.AccessDenied, Strings.ReadOnlyMount);

    public static FileSystemException VersioningNotSupported() =>
        new(FileSystemError.NotSupported, Strings.VersioningNotSupported);

    // The texts hold a literal {path} token rather than a format placeholder.
    private static string WithPath(string text, string path) => text.Replace("{path}", path);
}
