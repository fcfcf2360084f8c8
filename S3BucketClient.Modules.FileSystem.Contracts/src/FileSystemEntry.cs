namespace S3BucketClient.Modules.FileSystem.Contracts;

/// <summary>A file or folder as a file system lists it.</summary>
/// <param name="Path">The full path, starting with "/".</param>
/// <param name="Name">The last path segment.</param>
/// <param name="Size">The length in bytes; 0 for a folder.</param>
/// <param name="ETag">The backend's version tag for the content, when it has one.</param>
public sealed record FileSystemEntry(
    string Path,
    string Name,
    bool IsDirectory,
    long Size,
    DateTimeOffset LastModified,
    string? ETag = null)
{
    /// <summary>The entry is listed but cannot be read, such as a file an encrypted connection cannot decrypt.</summary>
    public bool IsUnreadable { get; init; }
}

/// <summary>An open file of a file system.</summary>
public readonly record struct FileHandle(ulong Value)
{
    public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>How <see cref="IBucketFileSystem.OpenFileAsync"/> opens a file.</summary>
/// <param name="Write">The handle may write.</param>
public readonly record struct FileOpenOptions(FileOpenMode Mode, bool Write)
{
    /// <summary>Opens an existing file to read.</summary>
    public static FileOpenOptions ReadExisting => new(FileOpenMode.Open, false);

    /// <summary>Creates the file, or empties the one there, to write.</summary>
    public static FileOpenOptions Overwrite => new(FileOpenMode.CreateOrTruncate, true);

    /// <summary>Opens an existing file to read and write.</summary>
    public static FileOpenOptions WriteExisting => new(FileOpenMode.Open, true);
}

/// <summary>A content checksum, such as ("md5", hex digits in lower case).</summary>
public sealed record ContentChecksum(string Algorithm, string Hex);

/// <summary>Paths the file systems share.</summary>
public static class PathPolicy
{
    /// <summary>The root folder's path.</summary>
    public const string RootDirectory = "/";
}
